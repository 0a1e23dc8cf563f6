/*
 * Satisfies every abstract member of XmpSettings with a no-op: DetermineFileMethod returns 0,
 * LoadXmpParams and GetCopy return null, and saving, defaults, sticky and SetParams change
 * nothing.
 */
using GarroLio;

namespace AldeFen.Processing.Settings
{
    public class LoadingSettings : XmpSettings
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public LoadingSettings()
        {
        }

        #region Implementation of abstract methods
        public override int DetermineFileMethod(string xmpFileName)
        {
            return 0;
        }

        public override XmpSettings GetCopy()
        {
            // Callers copying through XmpSettings.GetCopy get null for this type, not a new
            // instance.
            return null;
        }

        public override float[] LoadXmpParams(string xmpFileName)
        {
            return null;
        }

        public override void SaveXmpParams(string xmpFileName)
        {
        }

        public override void SetDefault()
        {
        }

        public override void SetParams(object[] tmParams)
        {
        }

        public override void SetSticky()
        {
        }
        #endregion
    }
}
