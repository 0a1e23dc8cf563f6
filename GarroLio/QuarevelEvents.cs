/*
 * Declares delegate types and nothing else: signatures for automation events, batch completion and
 * progress (text plus logging type, or a current and maximum count), blending method changes,
 * control scaling, crop rectangle changes, settings and tone-mapping changes, and enabling the
 * view-save settings.
 */
using System.Drawing;

namespace GarroLio
{
    public class QuarevelEvents
    {
        public delegate void AutomationEventHandler(object sender, AutomationEventArgs args);

        public delegate void BatchFinishedHandler(bool cancelled);

		public delegate void BatchProgressHandler(string progressMessage, ELoggingType messageType);

        public delegate void BatchProgressNumberHandler(int curVal, int maxVal);

        public delegate void BlendingMethodChangedHandler(EBlendingType method);

        public delegate void ControlScaledHandler(object sender, ControlScaledEventArgs args);

        /// <summary>
        /// Rectangle is the System.Drawing type that the using directive above brings in.
        /// </summary>
        public delegate void CropRegionChangedHandler(Rectangle newCropRect);

        public delegate void SettingsChangedHandler(bool manual);

        public delegate void ToneMapEnabledHandler(bool enabled);

        public delegate void ToneMappingHandler();

        public delegate void ViewSaveSettingsEnabledHandler(bool enabled);
    }
}
