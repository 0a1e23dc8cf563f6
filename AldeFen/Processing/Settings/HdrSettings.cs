/*
 * Keeps HDR merge options as typed views over keys in the inherited hashtable, with enum options
 * stored as their int values. Every getter goes through the base accessors, so a missing or
 * wrongly typed entry reads as 0, false or the enum cast of 0. Loading, saving, defaults and
 * sticky setup are empty, so values exist only after being set through these properties or copied
 * in with ApplySettings.
 */
using Misc = GarroLio;

namespace AldeFen.Processing.Settings
{
    /// <summary>
    /// This holds HDR merge options as dictionary keys. Its file, default and copy members do
    /// nothing here.
    /// </summary>
    public class HdrSettings : XmpSettings
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public HdrSettings()
        {
        }

        #region Implementation of abstract methods
        /// <summary>
        /// Incoming values are ignored, so LoadEmbeddedSettings still returns true on a positive
        /// native code while changing nothing here.
        /// </summary>
        public override void SetParams(object[] tmParams)
        {
        }

        public override float[] LoadXmpParams(string xmpFileName)
        {
            // Unlike the base version, this does not record the file name, so LastFileNameLoaded
            // keeps its previous value.
            return null;
        }

        public override void SaveXmpParams(string xmpFileName)
        {
        }

        public override void SetDefault()
        {

        }

        public override void SetSticky()
        {

        }
        #endregion

        /// <summary>
        /// This always returns -1, whatever the file.
        /// </summary>
        public override int DetermineFileMethod(string xmpFileName)
        {
            return -1;
        }

        /// <summary>
        /// This returns null, not a copy.
        /// </summary>
        public override XmpSettings GetCopy()
        {
            return null;
        }

        #region Properties (wrappers on the dicitonary accessors)

        public Misc.ECurveType CurveType
        {
            // The stored int is cast without a range check, so an out-of-range number comes back
            // as an unnamed enum value.
            get { return (Misc.ECurveType)GetPropertyInt("CurveType"); }
            set { this["CurveType"] = (int)value; }
        }

        /// <summary>
        /// This shares the "CurveType" key with CurveType and gives the raw integer.
        /// </summary>
        public int CurveTypeInt
        {
            // Writing through either property replaces the same entry, so the two always agree.
            get { return GetPropertyInt("CurveType"); }
            set { this["CurveType"] = value; }
        }


        public Misc.EGhostingType GhostingType
        {
            // The key is "Ghosting", not the property name.
            get { return (Misc.EGhostingType)GetPropertyInt("Ghosting"); }
            set { this["Ghosting"] = (int)value; }
        }

        public Misc.EGhostingDetection GhostingDetection
        {
            get { return (Misc.EGhostingDetection)GetPropertyInt("GhostingDetection"); }
            set { this["GhostingDetection"] = (int)value; }
        }

        public int OutputColorSpace
        {
            get { return GetPropertyInt("OutputColorSpace"); }
            set { this["OutputColorSpace"] = value; }
        }

        public int ColorTemperature
        {
            get { return GetPropertyInt("ColorTemperature"); }
            set { this["ColorTemperature"] = value; }
        }

        public bool StripByStrip
        {
            get { return GetPropertyBool("StripByStrip"); }
            set { this["StripByStrip"] = value; }
        }

        public float DefaultEV
        {
            get { return GetPropertyFloat("DefaultEV"); }
            // The entry must hold a boxed float. For example, an int 2 or a double 2.0 stored
            // under "DefaultEV" reads back as 0.
            set { this["DefaultEV"] = value; }
        }

        public int ForceEvSpacing
        {
            get { return GetPropertyInt("ForceEvSpacing"); }
            set { this["ForceEvSpacing"] = value; }
        }

        public bool ReduceChromaticAberrations
        {
            get { return GetPropertyBool("ReduceCA"); }
            // The value lives under the shorter key "ReduceCA".
            set { this["ReduceCA"] = value; }
        }

        public Misc.ENoiseReductionType ReduceNoise
        {
            // The enum is kept as an int, like the other enum options.
            get { return (Misc.ENoiseReductionType)GetPropertyInt("ReduceNoise"); }
            set { this["ReduceNoise"] = (int)value; }
        }

        public int NoiseReductionStrength
        {
            get { return GetPropertyInt("NoiseReductionStrength"); }
            set { this["NoiseReductionStrength"] = value; }
        }
        #endregion
    }
}
