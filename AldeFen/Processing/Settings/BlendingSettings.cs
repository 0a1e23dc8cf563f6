/*
 * Holds the parameters of each fusion method as typed values under string keys in the inherited
 * Hashtable, read and written through property wrappers. BlendingType is stored as an int under
 * "BlendingType" and decides which keys SetParams, GetParams, Equals and SaveXmpParams touch.
 * Values arrive as a positional float array from native defaults, an XMP file, a builtin preset or
 * the sticky file, and SetParams maps each position to a key before firing a single
 * SettingsChanged event. The constructors must set BlendingType before any loading, because every
 * loader reads it. Saving goes through native WriteXmp, and only for the intensive and adjust
 * methods.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

using GarroLio;

namespace AldeFen.Processing.Settings
{
    /// <summary>
    /// Class which encapsulates the Xmp params for Fusions
    /// </summary>
    public class BlendingSettings : XmpSettings
    {
        /// <summary>
        /// Indexed by the numeric value of EFusionAdjustBuiltinPreset, so FusionAdjusted (0)
        /// selects "FusionAdjusted.xmp". A new enum member needs its file at the same position.
        /// </summary>
        public static readonly String[] BuiltinPresetFilesAdjust = { @"FusionAdjusted.xmp" };
        public enum EFusionAdjustBuiltinPreset
        {
            FusionAdjusted
        }

        #region Properties (wrappers on the dicitonary accessors)
        /// <summary>
        /// The property names and the stored keys differ for some entries, such as
        /// AdjustColorSaturation under "AdjustSaturation" and AdjustWhiteClip under "AdjustWhite".
        /// Keys written by one must match what is read by the other, so change names and keys
        /// together. Getters return 0 or false when a key is missing or holds another type.
        /// </summary>
        public float AdjustAccentuation
        {
            get { return GetPropertyFloat("AdjustAccentuation"); }
            set { this["AdjustAccentuation"] = value; }
        }

        public float AdjustBlendingPoint
        {
            get { return GetPropertyFloat("AdjustBlendingPoint"); }
            set { this["AdjustBlendingPoint"] = value; }
        }

        public float AdjustShadows
        {
            get { return GetPropertyFloat("AdjustShadows"); }
            set { this["AdjustShadows"] = value; }
        }

        public float AdjustColorSaturation
        {
            get { return GetPropertyFloat("AdjustSaturation"); }
            set { this["AdjustSaturation"] = value; }
        }

        public float AdjustWhiteClip
        {
            get { return GetPropertyFloat("AdjustWhite"); }
            set { this["AdjustWhite"] = value; }
        }

        public float AdjustBlackClip
        {
            get { return GetPropertyFloat("AdjustBlack"); }
            set { this["AdjustBlack"] = value; }
        }

        public float AdjustMidtone
        {
            get { return GetPropertyFloat("AdjustMidtone"); }
            set { this["AdjustMidtone"] = value; }
        }

        public bool Is360
        {
            get { return GetPropertyBool("IsPano360"); }
            set { this["IsPano360"] = value; }
        }

        public int IntensiveRadius
        {
            get { return GetPropertyInt("BlendingIntensiveRadius"); }
            set { this["BlendingIntensiveRadius"] = value; }
        }

        public float IntensiveColorSaturation
        {
            get { return GetPropertyFloat("BlendingIntensiveSaturation"); }
            set { this["BlendingIntensiveSaturation"] = value; }
        }

        public float IntensiveStrength
        {
            get { return GetPropertyFloat("BlendingIntensiveStrength"); }
            set { this["BlendingIntensiveStrength"] = value; }
        }

        public int TwoImagesIndexImage1
        {
            get { return GetPropertyInt("TwoImagesIndexImage1"); }
            set { this["TwoImagesIndexImage1"] = value; }
        }

        public int TwoImagesIndexImage2
        {
            get { return GetPropertyInt("TwoImagesIndexImage2"); }
            set { this["TwoImagesIndexImage2"] = value; }
        }

        /// <summary>
        /// FileInfo throws for a malformed path. Such failures are SystemExceptions, so they report
        /// false instead of propagating.
        /// </summary>
        public override bool HasSticky
        {
            get
            {
                try
                {
                    FileInfo stickyFileInfo = new FileInfo(this.StickyFileName);
                    return stickyFileInfo.Exists;
                }
                catch (System.SystemException)
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Joined from the sticky directory, the short name of the current BlendingType, the sticky
        /// suffix, a dot and the XMP extension, so each blending type has its own sticky file.
        /// </summary>
        private string StickyFileName
        {

            get
            {
                return string.Concat(RegistryAccess.XmpSettingsStickyPath,
                                    LocalText.GetMethodNameShort(this.BlendingType),
                                    RegistryAccess.XmpSettingsSuffixSticky,
                                    ".", QuarevelConstants.XmpDefaultExtension);
            }
        }

        #endregion 

        /// <summary>
        /// Default Constructor
        /// </summary>
        public BlendingSettings()
        {
        }

        /// <summary>
        /// Constructor that includes blending method number
        /// </summary>
        /// <param name="method"></param>
        public BlendingSettings(EBlendingType method, ESettingsType settingType)
            : this()
        {
            // Set first, because SetDefault and SetSticky read BlendingType to pick the native
            // defaults and the sticky file name.
            this.BlendingType = method;
            if (settingType == ESettingsType.Default)
                this.SetDefault();
            else if (settingType == ESettingsType.Sticky)
                this.SetSticky();
        }

        /// <summary>
        /// The type is set before loading because InteropWrapper.GetXmpParams is called with it. A
        /// load failure propagates out of the constructor.
        /// </summary>
        public BlendingSettings(EBlendingType method, string initXmpFile)
            : this()
        {
            this.BlendingType = method;
            LoadXmpParams(initXmpFile);
        }

        /// <summary>
        /// Builds the builtin path plus the preset's file name and loads it through the constructor
        /// above.
        /// </summary>
        public BlendingSettings(EBlendingType method, EFusionAdjustBuiltinPreset preset)
            : this(method, RegistryAccess.BuiltinSettingsPath + BuiltinPresetFilesAdjust[(int)preset])
        {
        }

        /// <summary>
        /// With ESettingsType.None no keys are set, so until something is loaded every getter
        /// except BlendingType returns 0 or false.
        /// </summary>
        public BlendingSettings(EBlendingType method)
            : this(method, ESettingsType.None)
        {
        }

        /// <summary>
        /// Fusion type
        /// </summary>
        public EBlendingType BlendingType
        {
            // A missing "BlendingType" key reads as 0 and is cast to whatever enum member has that
            // value.
            get { return (EBlendingType)this.MethodNumber; }
            set { this.MethodNumber = (int)value; }
        }

        public override int MethodNumber
        {
            get { return GetPropertyInt("BlendingType"); }
            set { this["BlendingType"] = value; }
        }

        /// <summary>
        /// Maps positions to keys by method. For FUSION_INTENSIVE, {0.5, 0.3, 40.9} gives strength
        /// 0.5, saturation 0.3 and radius 40, since the cast truncates. Other methods set no keys
        /// but still fire the event.
        /// </summary>
        public void SetParams(float[] blendingParams)
        {
            lock (this)
            {
                // Events stay off while keys change, and one event is fired at the end.
                this.allowFireSettingsChanged = false;
                switch (this.BlendingType)
                {
                    case EBlendingType.FUSION_ADJUST:
                        this.AdjustAccentuation = blendingParams[0];
                        this.AdjustBlendingPoint = blendingParams[1];
                        this.AdjustShadows = blendingParams[2];
                        this.AdjustColorSaturation = blendingParams[3];
                        this.AdjustWhiteClip = blendingParams[4];
                        this.AdjustBlackClip = blendingParams[5];
                        this.AdjustMidtone = blendingParams[6];
                        break;
                    case EBlendingType.FUSION_INTENSIVE:
                        this.IntensiveStrength = blendingParams[0];
                        this.IntensiveColorSaturation = blendingParams[1];
                        // The array carries everything as float, so the integer radius and the
                        // image indices are truncated back to int.
                        this.IntensiveRadius = (int)blendingParams[2];
                        break;

                    case EBlendingType.FUSION_TWO_IMGS:
                        this.TwoImagesIndexImage1 = (int)blendingParams[0];
                        this.TwoImagesIndexImage2 = (int)blendingParams[1];
                        break;
                }
                this.allowFireSettingsChanged = true;
                this.FireSettingsChangedEvent();
            }
        }

        /// <summary>
        /// Each element must be a boxed float, because unboxing a boxed int or double throws
        /// InvalidCastException. A null element throws as well.
        /// </summary>
        public override void SetParams(object[] tmParamsO)
        {
            float[] tmParams = new float[tmParamsO.Length];
            for (int i = 0; i < tmParamsO.Length; i++)
                tmParams[i] = (float)tmParamsO[i];
            this.SetParams(tmParams);
        }


        /// <summary>
        /// Return value of key parameters in an array
        /// </summary>
        /// <returns></returns>
        public override float[] GetParams()
        {
            // Always 7 long whatever the method. Positions the method does not use stay 0, so
            // intensive gives {strength, saturation, radius, 0, 0, 0, 0}.
            float[] _floatTmParam = new float[7];
            switch (this.BlendingType)
            {
                case EBlendingType.FUSION_ADJUST:
                    _floatTmParam[0] = this.AdjustAccentuation;
                    _floatTmParam[1] = this.AdjustBlendingPoint;
                    _floatTmParam[2] = this.AdjustShadows;
                    _floatTmParam[3] = this.AdjustColorSaturation;
                    _floatTmParam[4] = this.AdjustWhiteClip;
                    _floatTmParam[5] = this.AdjustBlackClip;
                    _floatTmParam[6] = this.AdjustMidtone;
                    break;
                case EBlendingType.FUSION_INTENSIVE:
                    _floatTmParam[0] = this.IntensiveStrength;
                    _floatTmParam[1] = this.IntensiveColorSaturation;
                    _floatTmParam[2] = (float)this.IntensiveRadius;
                    break;
                case EBlendingType.FUSION_TWO_IMGS:
                    _floatTmParam[0] = (float)this.TwoImagesIndexImage1;
                    _floatTmParam[1] = (float)this.TwoImagesIndexImage2;
                    break;
            }
            return _floatTmParam;
        }

        /// <summary>
        /// check if two settings are identical
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            BlendingSettings uobj = obj as BlendingSettings;
            if (uobj == null)
                return false;

            if (uobj.BlendingType != this.BlendingType)
                return false;

            // Floats are compared exactly. Once the types match, methods other than adjust and
            // intensive compare equal, and the two image indices are never compared.
            if (uobj.BlendingType == EBlendingType.FUSION_ADJUST)
                return ((uobj.AdjustAccentuation == this.AdjustAccentuation) &&
                        (uobj.AdjustBlendingPoint == this.AdjustBlendingPoint) &&
                        (uobj.AdjustShadows == this.AdjustShadows) &&
                        (uobj.AdjustColorSaturation == this.AdjustColorSaturation) &&
                        (uobj.AdjustWhiteClip == this.AdjustWhiteClip) &&
                        (uobj.AdjustBlackClip == this.AdjustBlackClip) &&
                        (uobj.AdjustMidtone == this.AdjustMidtone));
            else if (uobj.BlendingType == EBlendingType.FUSION_INTENSIVE)
                return ((uobj.IntensiveRadius == this.IntensiveRadius) &&
                        (uobj.IntensiveColorSaturation == this.IntensiveColorSaturation) &&
                        (uobj.IntensiveStrength == this.IntensiveStrength));
            else
                return true;
        }
        /// <summary>
        /// Resets to defaults first, then overwrites only keys that already exist. The text of each
        /// matching element is converted to the type of the value already held. Unknown elements,
        /// and elements whose first child is not text, are skipped.
        /// </summary>
        public void LoadXmpParamsOld(string xmpFileName)
        {
            this.allowFireSettingsChanged = false;
            try
            {
                this.SetDefault();
                // SetDefault's SetParams turns events back on; they stay off for the keys read below.
                this.allowFireSettingsChanged = false;
                XmlDocument xmldoc = new XmlDocument();
                // With no resolver, DTDs and other external references in the file are not fetched
                // during Load.
                xmldoc.XmlResolver = null;
                xmldoc.Load(xmpFileName);
                // A file without a "settings" root gives a null node, and the loop then throws
                // NullReferenceException.
                XmlNode node = xmldoc.SelectSingleNode("settings");
                string key;
                object val;
                Type valType;
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    key = childNode.Name;
                    if (this.ContainsKey(key))
                    {
                        val = this[key];
                        valType = val.GetType();
                        if (childNode.FirstChild is XmlText)
                        {
                            XmlText childText = childNode.FirstChild as XmlText;
                            string strVal = childText.Value;
                            // float.Parse and int.Parse use the current culture's number format,
                            // so the decimal separator must match the one the file was written
                            // with.
                            if (valType.Equals(typeof(float)))
                                this[key] = float.Parse(strVal);
                            else if (valType.Equals(typeof(int)))
                                this[key] = int.Parse(strVal);
                            else if (valType.Equals(typeof(bool)))
                                this[key] = bool.Parse(strVal);
                            else
                                this[key] = strVal;
                        }
                    }
                }
            }
            finally
            {
                // Events are turned back on even if parsing throws, but no SettingsChanged event
                // is fired for the values read.
                this.allowFireSettingsChanged = true;
            }
        }

        /// <summary>
        /// Load settings from a settings XMP file
        /// </summary>
        /// <param name="xmpFileName"></param>
        public override float[] LoadXmpParams(string xmpFileName)
        {
            // The base call records lastFileNameLoaded and, in XmpSettings, returns null, so the
            // values are read through InteropWrapper.GetXmpParams using the current BlendingType.
            float[] _floatTmParams = base.LoadXmpParams(xmpFileName);
            if (_floatTmParams == null)
            {
                _floatTmParams = InteropWrapper.GetXmpParams(xmpFileName, this.BlendingType);
                this.AddSettingsToCache(xmpFileName, _floatTmParams);
            }
            // Applying the values goes through SetParams, which fires one SettingsChanged event.
            // The method itself returns null whatever was loaded.
            this.SetParams(_floatTmParams);
            return null;
        }

        /// <summary>
        /// Writes every key as an element named after it, with a "type" attribute and the value's
        /// ToString as text. LoadXmpParamsOld ignores that attribute and converts by the type of
        /// the value already held.
        /// </summary>
        public void SaveXmpParamsOld(string xmpFileName)
        {
            XmlWriter xw = new XmlTextWriter(xmpFileName, new UTF8Encoding());
            XmlDocument doc = new XmlDocument();

            doc.LoadXml("<settings/>");
            object curValue;
            foreach (string key in this.Keys)
            {
                curValue = this[key];
                XmlElement elt = doc.CreateElement(key);
                elt.SetAttribute("type", curValue.GetType().ToString());

                XmlText textNode = doc.CreateTextNode(curValue.ToString());
                elt.AppendChild(textNode);

                doc.DocumentElement.AppendChild(elt);
            }
            doc.WriteTo(xw);
            xw.Close();
        }

        /// <summary>
        /// Save xmp settings for current method to a settings XMP file
        /// </summary>
        /// <param name="xmpFileName"></param>
        public override void SaveXmpParams(string xmpFileName)
        {
            // Always the 7-slot array from GetParams, pinned below for the native writer.
            float[] _floatTmParams = this.GetParams();
            int ret = 0;
            // Only the intensive and adjust methods are written. Any other type returns without
            // creating a file.
            if (this.BlendingType == EBlendingType.FUSION_INTENSIVE || this.BlendingType == EBlendingType.FUSION_ADJUST)
                unsafe
                {
                    int method = ((int)this.BlendingType);
                    fixed (float* _pfloatTmParams = _floatTmParams)
                        ret = InteropPM.WriteXmp(xmpFileName, method, _pfloatTmParams);
                }
            else
                return;
            // A negative native code becomes a plain Exception such as "rc=-3". It is not a
            // SystemException, so SaveSticky does not catch it.
            if (ret < 0)
                throw new Exception("rc=" + ret);
        }

        /// <summary>
        /// Setup the TMSettings object for default settings
        /// </summary>
        public override void SetDefault()
        {
            // Native defaults are applied first. The four assignments after it override whatever
            // the defaults held for those keys, and they follow the event that SetParams has
            // already fired.
            SetParams(InteropWrapper.GetDefaultXmpParams((int)this.BlendingType));
            this.Is360 = false;
            this.IntensiveRadius = 40;
            this.TwoImagesIndexImage1 = 0;
            this.TwoImagesIndexImage2 = 1;
        }

        /// <summary>
        /// Setup the TMSettings object for sticky settings
        /// </summary>
        public override void SetSticky()
        {
            // Any failure, such as a missing sticky file or bad content, falls back to defaults,
            // so this never leaves the settings unset.
            try
            {
                this.LoadXmpParams(this.StickyFileName);
                // The two image indices are reset to 0 and 1 even after a successful sticky load.
                this.TwoImagesIndexImage1 = 0;
                this.TwoImagesIndexImage2 = 1;
            }
            catch (Exception)
            {
                this.SetDefault();
            }

        }

        /// <summary>
        /// Save current settings to sticky file
        /// </summary>
        public override void SaveSticky()
        {
            // Only SystemExceptions, such as I/O errors, are swallowed. The exception thrown for a
            // negative WriteXmp code still reaches the caller.
            try
            {
                this.SaveXmpParams(this.StickyFileName);
            }
            catch (System.SystemException)
            {
            }
        }

        public override XmpSettings GetCopy()
        {
            // Starts empty with only the type set, then ApplySettings copies every key of this
            // table. Event subscribers are not part of the table and are not copied.
            BlendingSettings _settings = new BlendingSettings(this.BlendingType);
            _settings.ApplySettings(this);
            return _settings;
        }
    }
}
