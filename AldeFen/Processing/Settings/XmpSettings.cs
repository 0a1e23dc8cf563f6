using System;
using System.Collections.Generic;
using System.Text;

using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;

namespace AldeFen.Processing.Settings
{
    /// <summary>
    /// Abstract base class for XmpSettings
    /// </summary>
    public abstract class XmpSettings : System.Collections.Hashtable
    {
        // Static collection of settings that have been loaded, index by hash of filename
        protected static Dictionary<string, float[]> settingsCache = new Dictionary<string, float[]>();

        // list of setting types that can be loaded
        public enum ESettingsType
        {
            None = 0,
            Default = 1,
            Sticky = 2
        };

        /// <summary>
        /// Overriden version of request for one of the settings
        /// </summary>
        public override object this[object key]
        {
            get
            {
                // A missing key yields null, so typed getters can fall back to their defaults.
                if (this.ContainsKey(key))
                    return base[key];

                return null;
            }

            set
            {
                base[key] = value;
            }
        }

        /// <summary>
        /// check if two settings are identical
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Two settings are equal when their GetParams arrays have the same length and equal
            // elements. Any object that is not XmpSettings gives false.
            XmpSettings uobj = obj as XmpSettings;
            if (uobj != null)
            {
                float[] thisParams = this.GetParams();
                float[] uobjParams = uobj.GetParams();
                bool ret = (thisParams.Length == uobjParams.Length);
                for (int i = 0; (i < thisParams.Length) && ret; i++)
                    if (thisParams[i] != uobjParams[i])
                        ret = false;
                return ret;
            }

            return false;
        }

        private QuarevelEvents.SettingsChangedHandler settingsChanged;
        public event QuarevelEvents.SettingsChangedHandler SettingsChanged
        {
            // The Synchronized attribute makes adding and removing handlers lock on the instance.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                settingsChanged += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                settingsChanged -= value;
            }
        }

        protected void FireSettingsChangedEvent(bool manual)
        {
            // Nothing is raised while allowFireSettingsChanged is false, so bulk updates in
            // subclasses can change many keys and notify once.
            if (this.settingsChanged != null && this.allowFireSettingsChanged)
                this.settingsChanged(manual);
        }

        /// <summary>
        /// The parameterless form reports the change as manual.
        /// </summary>
        protected void FireSettingsChangedEvent()
        {
            FireSettingsChangedEvent(true);
        }

        // Simulate singleton behaviour of the 2 following classes
        static ToneMappingSettings defaultToneCompressorSettings;
        public static ToneMappingSettings DefaultToneCompressorSettings
        {
            get
            {
                // The instance is created and reset to defaults on first access, and the same
                // instance is returned afterwards.
                if (defaultToneCompressorSettings == null)
                {
                    defaultToneCompressorSettings = new ToneMappingSettings(EToneMappingMethod.TONE_COMPRESSOR);
                    defaultToneCompressorSettings.SetDefault();
                }
                return defaultToneCompressorSettings;
            }
        }

        static ToneMappingSettings defaultDetailsEnhancerSettings;
        public static ToneMappingSettings DefaultDetailsEnhancerSettings
        {
            get
            {
                if (defaultDetailsEnhancerSettings == null)
                {
                    defaultDetailsEnhancerSettings = new ToneMappingSettings(EToneMappingMethod.DETAILS_ENHANCER);
                    defaultDetailsEnhancerSettings.SetDefault();
                }
                return defaultDetailsEnhancerSettings;
            }
        }

        /// <summary>
        /// The base type has no method number, and its setter ignores the value. Subclasses store
        /// it in the dictionary.
        /// </summary>
        public virtual int MethodNumber
        {
            get { return 0; }
            set { }
        }

        public abstract void SetParams(object[] tmParams);

        public void ApplySettings(System.Collections.Hashtable dict)
        {
            lock (dict)
            {
                // The keys are copied before any writes. When dict is this object, assigning
                // entries while enumerating it would invalidate the enumerator.
                string[] keys = new string[dict.Keys.Count];
                int j = 0;
                foreach (System.Collections.DictionaryEntry e in dict)
                {
                    keys[j] = (string)e.Key;
                    j++;
                }
                foreach (string key in keys)
                {
                    this[key] = dict[key];
                }
            }
        }

        /// <summary>
        /// Check if all values of this object are found in the given settings
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public bool CompareSettings(XmpSettings settings)
        {
            // This returns true when every key of this object has an equal value in settings.
            // Extra keys in settings are ignored, and an empty object always matches.
            lock (this)
            {
                foreach (System.Collections.DictionaryEntry e in this)
                {
                    if (!object.Equals(e.Value, settings[e.Key]))
                        return false;
                }
                return true;
            }
        }

        protected bool allowFireSettingsChanged = true;
        private bool defaultSticky = true;
        /// <summary>
        /// Default Constructor
        /// </summary>
        public XmpSettings()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="baseSettings"></param>
        public XmpSettings(XmpSettings baseSettings)
            : this()
        {
            // The entries are copied one by one into this new dictionary.
            this.ApplySettings(baseSettings);
        }

        /// <summary>
        /// Instanciate from a processing method
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        public static XmpSettings GetXmpSettings(int method)
        {
            // Tone mapping covers the inclusive range from DETAILS_ENHANCER to EXPOSURE_FUSION.
            // Blending covers only FUSION_ADJUST and FUSION_INTENSIVE. Any other number yields
            // null.
            if (method >= (int)EToneMappingMethod.DETAILS_ENHANCER && method <= (int)EToneMappingMethod.EXPOSURE_FUSION)
                return new ToneMappingSettings((EToneMappingMethod)method);
            else if (method == (int)EBlendingType.FUSION_ADJUST || method == (int)EBlendingType.FUSION_INTENSIVE)
                return new BlendingSettings((EBlendingType)method);
            else
                return null;
        }

        /// <summary>
        /// XmpFile name of our last loaded settings
        /// </summary>
        string lastFileNameLoaded;
        public string LastFileNameLoaded
        {
            get { return lastFileNameLoaded; }
        }

        protected void AddSettingsToCache(string xmpFileName, float[] parms)
        {
        }


        // Load settings from an xmp file into the XmpSettings object
        // Of course, each subclass of this method knows how to interpret the file
        public virtual float[] LoadXmpParams(string xmpFileName)
        {
            // The file name is recorded here. The base version returns null, so subclasses must
            // read the file themselves.
            lastFileNameLoaded = xmpFileName;
            return null;
        }
        
        public bool LoadEmbeddedSettings(PhotoImage photo)
        {
            // There is nothing to read without a photo, a positive processing method, and XMP
            // data.
            if (photo == null || photo.ProcessingMethod <= 0)
                return false;
            if (photo.XmpData == null)
                return false;

            // The native call fills these fixed-size buffers: 18 floats and 64 bytes.
            float[] dbParams = new float[18];
            byte[] dbSuffix = new byte[64];
            int rc = Int32.MinValue;
            unsafe
            {
                fixed (byte* _pXmpStr = photo.XmpData)
                fixed (byte* _pdbSuffix = dbSuffix)
                fixed (float* _pdbParams = dbParams)
                    rc = InteropPM.GetSettingsFromXmp(photo.ProcessingMethod, photo.XmpData.Length, _pXmpStr, _pdbSuffix, _pdbParams);
            }
            // Only a positive return code counts as success. All 18 values are boxed and passed to
            // SetParams.
            if (rc > 0 /* OK */)
            {
                object[] dbParamsO = new object[dbParams.Length];
                for (int i = 0; i < dbParams.Length; i++)
                    dbParamsO[i] = dbParams[i];
                this.SetParams(dbParamsO);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Save the sticky settings
        /// </summary>
        public virtual void SaveSticky()
        {
        }

        /// <summary>
        /// Return current values of parameters used in processing
        /// </summary>
        /// <returns></returns>
        public virtual float[] GetParams()
        {
            return null;
        }

        /// <summary>
        /// Save xmp settings to a settings XMP file
        /// </summary>
        /// <param name="xmpFileName"></param>
        public abstract void SaveXmpParams(string xmpFileName);


        /// <summary>
        /// Setup the XmpSettings object for default settings
        /// </summary>
        public abstract void SetDefault();

        /// <summary>
        /// Setup the XmpSettings object for sticky settings
        /// </summary>
        public abstract void SetSticky();

        /// <summary>
        /// Return a copy of the settings
        /// </summary>
        public abstract XmpSettings GetCopy();

        /// <summary>
        /// Check to see if the sticky file for method exists
        /// </summary>
        public virtual bool HasSticky
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Find out if setting will be DefaultSticky
        /// </summary>
        public virtual bool DefaultSticky
        {
            get { return defaultSticky; }
            set { defaultSticky = value; }
        }

        /// <summary>
        /// Determine the processing method number given the settings XMP file name
        /// </summary>
        /// <param name="xmpFileName"></param>
        /// <returns></returns>
        public static int DetermineXmpFileMethod(string xmpFileName)
        {
            // Any failure of the native parse is reported as method 0.
            try
            {
                return InteropPM.ParseXmp(xmpFileName, -1, IntPtr.Zero);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public virtual int DetermineFileMethod(string xmpFileName)
        {
            return DetermineXmpFileMethod(xmpFileName);
        }

        #region Dictionary Accessors

        /// <summary>
        /// Return the value 
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public int GetPropertyInt(string key)
        {
            // A missing key or a value of another type gives 0. For example, a float stored under
            // an int key reads as 0.
            object val = this[key];
            if (val != null && val is int)
            {
                return (int)this[key];
            }
            else
                return 0;


        }

        public float GetPropertyFloat(string key)
        {
            object val = this[key];
            if (val != null && val is float)
            {
                return (float)this[key];
            }
            else
                return 0.0F;
        }

        public string GetPropertyString(string key)
        {
            object val = this[key];
            if (val != null && val is string)
            {
                return (string)this[key];
            }
            else
                return string.Empty;

        }

        /// <summary>
        /// A missing or non-bool value reads as false.
        /// </summary>
        public bool GetPropertyBool(string key)
        {
            object val = this[key];
            if (val != null && val is bool)
            {
                return (bool)this[key];
            }
            else
                return false;
        }

        public string GetDebugDump()
        {
            StringBuilder dump = new StringBuilder();

            object val;
            foreach (object key in this.Keys)
            {
                val = this[key];
                dump.AppendFormat("prop[{0}]={1}\n", key, val);
            }

            return dump.ToString();
        }

        #endregion


        public bool AlignImages
        {
            // The key names used here must match those used when loading and saving.
            get { return GetPropertyBool("Align");}
            set { this["Align"] = value; }
        }

        public EAlignmentType AlignmentType
        {
            get { return (EAlignmentType)GetPropertyInt("AlignmentType");}
            set { this["AlignmentType"] = (int)value; }
        }

        public bool AlignmentCrop
        {
            get { return GetPropertyBool("AlignmentCrop"); }
            set { this["AlignmentCrop"] = value; }
        }
    }
}
