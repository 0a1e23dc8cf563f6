/*
 * Typed tone-mapping settings stored by string key in the XmpSettings base. The values serve two
 * methods, DetailsEnhancer and ToneCompressor. SetParams and GetParams convert between the
 * properties and a flat 20-slot float array, which is the form used by the native XMP read, write
 * and default calls. The two methods reuse slots 0 to 2 and 13 for different properties, so the
 * Method value decides how an array is read or written. Loading, defaults and sticky files all go
 * through SetParams, which raises one change event per batch of values.
 */
using System;
using System.Collections;
using AldeFen;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;

namespace AldeFen.Processing.Settings
{
	/// <summary>
	/// Class dedicated to settings for tone mapping
	/// </summary>
    public class ToneMappingSettings : XmpSettings
	{
		#region Public constants

		/// <summary>
		/// The numeric values index BuiltinPresetFilesDetailsEnhancer, so the order of this enum
		/// and that array must match.
		/// </summary>
		public enum EDetailsEnhancerBuiltinPreset : int
		{
			Natural = 0,
			SmoothSkies = 1,
			Painterly = 2,
			Grunge = 3,
			Monochrome = 4
		}

		/// <summary>
		/// Indexes BuiltinPresetFilesToneCompressor in the same way.
		/// </summary>
		public enum EToneCompressorBuiltinPreset : int
		{
			Deep = 0
		}

		/// <summary>
		/// Each file name is appended to RegistryAccess.BuiltinSettingsPath by the preset
		/// constructors.
		/// </summary>
		public static readonly string[] BuiltinPresetFilesDetailsEnhancer =
			new string[] { "Natural.xmp", "SmoothSkies.xmp",
							 "Painterly.xmp", "Grunge.xmp", "EnhancerMonochrome.xmp"
						 };

		public static readonly string[] BuiltinPresetFilesToneCompressor =
			new string[] { "CompressorDeep.xmp" };
		#endregion

		#region Public properties

		/// <summary>
		/// Typed view over MethodNumber, which stores the method as an int under the "Method" key.
		/// </summary>
		public GarroLio.EToneMappingMethod Method
		{
			get { return (GarroLio.EToneMappingMethod)MethodNumber; }
			set { MethodNumber = (int)value; }
		}

		public override int MethodNumber
		{
			get
			{
				return GetPropertyInt("Method");
			}
			set
			{
				this["Method"] = value;
			}
		}

		/// <summary>
		/// Stored as an int. SetDefault passes it to the native defaults along with the method.
		/// </summary>
		public EHdrDocumentType DocumentType
		{
			get
			{
				return (EHdrDocumentType)GetPropertyInt("DocumentType");
			}
			set
			{
				this["DocumentType"] = (int)value;
			}
		}

		// Tone Compressor

		public float Brightness
		{
			get
			{
				return Convert.ToSingle(this["Brightness"]);
			}
			set
			{
				this["Brightness"] = value;
				// Each setter stores its value and then raises the change event. SetParams sets
				// allowFireSettingsChanged to false around its bulk assignments and fires a single
				// event at the end.
				FireSettingsChangedEvent();
			}
		}

		public float Compression
		{
			get
			{
				return Convert.ToSingle(this["Compression"]);
			}
			set
			{
				this["Compression"] = value;
				FireSettingsChangedEvent();
			}
		}

		/// <summary>
		/// Read-only alias of Brightness.
		/// </summary>
		public float ValFactor
		{
			get
			{
				return this.Brightness;
			}
		}

		public float ValAdapt
		{
			// There is no clamping. Contrast 0 gives 0.5, Contrast 5 gives 0.75, and a value
			// beyond the range gives a result outside 0 to 1.
			get
			{
				// Return a value between 0.0 and 1.0
				// Contrast is between -10 and +10
				return (this.Contrast + 10f) / 20f;
			}
		}

		public float Contrast
		{
			get
			{
				return Convert.ToSingle(this["Contrast"]);
			}
			set
			{
				this["Contrast"] = value;
				FireSettingsChangedEvent();
			}
		}

		// Details Enhancer

		public float Strength
		{
			get
			{
				return Convert.ToSingle(this["Strength"]);
			}
			set
			{
				this["Strength"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float Luminosity
		{
			get
			{
				return Convert.ToSingle(this["Luminosity"]);
			}
			set
			{
				this["Luminosity"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float LightSmoothing
		{
			get
			{
				return Convert.ToSingle(this["LightSmoothing"]);
			}
			set
			{
				this["LightSmoothing"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float Gamma
		{
			get
			{
				return Convert.ToSingle(this["Gamma"]);
			}
			set
			{
				this["Gamma"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float SaturationHighlights
		{
			get
			{
				return Convert.ToSingle(this["SaturationHighlights"]);
			}
			set
			{
				this["SaturationHighlights"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float SaturationShadows
		{
			get
			{
				return Convert.ToSingle(this["SaturationShadows"]);
			}
			set
			{
				this["SaturationShadows"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float MicroContrast
		{
			get
			{
				// The stored key is spelled "Microcontrast", which differs in case from the
				// property name. Lookups depend on this exact spelling, and the same holds for
				// "Microsmoothing".
				return Convert.ToSingle(this["Microcontrast"]);
			}
			set
			{
				this["Microcontrast"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float MicroSmoothing
		{
			get
			{
				return Convert.ToSingle(this["Microsmoothing"]);
			}
			set
			{
				this["Microsmoothing"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float HighlightsSmoothing
		{
			get
			{
				return Convert.ToSingle(this["HighlightsSmoothing"]);
			}
			set
			{
				this["HighlightsSmoothing"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float ShadowsSmoothing
		{
			get
			{
				return Convert.ToSingle(this["ShadowsSmoothing"]);
			}
			set
			{
				this["ShadowsSmoothing"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float ShadowsClipping
		{
			get
			{
				return Convert.ToSingle(this["ShadowsClipping"]);
			}
			set
			{
				this["ShadowsClipping"] = value;
				FireSettingsChangedEvent();
			}
		}

		public bool IsPano360
		{
			get
			{
				return Convert.ToBoolean(this["IsPano360"]);
			}
			set
			{
				this["IsPano360"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float Smoothing
		{
			get
			{
				return Convert.ToSingle(this["Smoothing"]);
			}
			set
			{
				this["Smoothing"] = value;
				FireSettingsChangedEvent();
			}
		}

		public bool IsSmoothingLight
		{
			get
			{
				return Convert.ToBoolean(this["IsSmoothingLight"]);
			}
			set
			{
				this["IsSmoothingLight"] = value;
				FireSettingsChangedEvent();
			}
		}

		// Common to both methods

		public float ColorSaturation
		{
			get
			{
				return Convert.ToSingle(this["ColorSaturation"]);
			}
			set
			{
				this["ColorSaturation"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float WhitePoint
		{
			get
			{
				return Convert.ToSingle(this["WhitePoint"]);
			}
			set
			{
				this["WhitePoint"] = value;
				FireSettingsChangedEvent();
			}
		}
		
		public float BlackPoint
		{
			get
			{
				return Convert.ToSingle(this["BlackPoint"]);
			}
			set
			{
				this["BlackPoint"] = value;
				FireSettingsChangedEvent();
			}
		}

		public float Temperature
		{
			get
			{
				// Stored under the key "ColorTemperature", not "Temperature".
				return Convert.ToSingle(this["ColorTemperature"]);
			}
			set
			{
				this["ColorTemperature"] = value;
				FireSettingsChangedEvent();
			}
		}

		/// <summary>
		/// True only when the method's sticky file exists. Any SystemException raised while
		/// building the FileInfo, such as one for a malformed path, yields false.
		/// </summary>
		public override bool HasSticky
		{
			get
			{
				try
				{
					System.IO.FileInfo fiSticky = new System.IO.FileInfo(this.StickyFileName);
					return fiSticky.Exists;
				}
				catch (System.SystemException)
				{
					return false;
				}
			}
		}

		private string StickyFileName
		{
			get {
				// The path is the sticky folder, the short method name, the sticky suffix, a dot
				// and the XMP extension, so each method has its own sticky file.
				return RegistryAccess.XmpSettingsStickyPath + LocalText.GetMethodNameShort(this.Method) + RegistryAccess.XmpSettingsSuffixSticky + '.' + QuarevelConstants.XmpDefaultExtension;
			}
		}

		#endregion

		#region Constructors
		public ToneMappingSettings()
		{
		}

		/// <summary>
		/// Only Method and DocumentType are stored here. Every other key is left unset until
		/// parameters are loaded or applied.
		/// </summary>
		public ToneMappingSettings(EToneMappingMethod method,
								   EHdrDocumentType docType)
			: this()
		{
			this.Method = method;
			this.DocumentType = docType;
		}

		/// <summary>
		/// The document type defaults to Hdr.
		/// </summary>
		public ToneMappingSettings(EToneMappingMethod method)
			: this(method, EHdrDocumentType.Hdr)
		{
		}

		public ToneMappingSettings(XmpSettings baseSettings)
			: base(baseSettings)
		{
		}

		/// <summary>
		/// Method is set first because LoadXmpParams uses it for the native fallback read and for
		/// the slot layout in SetParams.
		/// </summary>
		public ToneMappingSettings(EToneMappingMethod method,
								   string initXmpFile)
			: this(method)
		{
			this.LoadXmpParams(initXmpFile);
		}

		/// <summary>
		/// The preset's int value indexes the file table. A value outside the table throws
		/// IndexOutOfRangeException.
		/// </summary>
		public ToneMappingSettings(EToneMappingMethod method,
			EDetailsEnhancerBuiltinPreset preset)
			: this(method, RegistryAccess.BuiltinSettingsPath + BuiltinPresetFilesDetailsEnhancer[(int)preset])
		{
		}

		public ToneMappingSettings(EToneMappingMethod method,
			EToneCompressorBuiltinPreset preset)
			: this(method, RegistryAccess.BuiltinSettingsPath + BuiltinPresetFilesToneCompressor[(int)preset])
		{
		}

		public ToneMappingSettings(EToneMappingMethod method,
			ESettingsType settingType)
			: this(method)
		{
			// Any other ESettingsType leaves only Method and DocumentType set.
			switch (settingType) {
				case ESettingsType.Default :
					this.SetDefault();
					break;
				case ESettingsType.Sticky : 
					this.SetSticky();
					break;
			}
		}
		#endregion

		public int ParamToSlider(int val, double valPower)
		{
			return InteropPM.ParamToSlider(val, valPower);
		}

		public int SliderToParam(int val, double valPower)
		{
			return InteropPM.SliderToParam(val, valPower);
		}

		public void SetParams(float[] tmParams)
		{
			// The object is locked so concurrent SetParams calls cannot interleave their slot
			// assignments.
			lock (this)
			{
				this.allowFireSettingsChanged = false;
				// Every method reads slots 3, 4 and 12. DetailsEnhancer also reads up to slot 17,
				// so its array needs at least 18 entries. ToneCompressor reads up to slot 13.
				this.WhitePoint = tmParams[3];
				this.BlackPoint = tmParams[4];
				this.Temperature = tmParams[12];
				// Slot 16 is read only where the array has it: Tone Compressor arrays may stop at 14.
				bool manualWeight = (tmParams.Length > 16 && tmParams[16]==0);
			
				switch (this.Method)
				{
					case EToneMappingMethod.DetailsEnhancer:
						this.Luminosity = tmParams[0];
						this.Strength = tmParams[1];
						this.ColorSaturation = tmParams[2];
						// A 0 in slot 16 means light smoothing. GetParams writes 0 there when
						// IsSmoothingLight is true, so the two methods round-trip.
						this.IsSmoothingLight = manualWeight;
						this.LightSmoothing = tmParams[5];
						this.Smoothing = tmParams[17];
						this.MicroContrast= tmParams[6];
						this.MicroSmoothing = tmParams[7];
						// The slider value p becomes 2^((50 - p)/50). So p = 50 gives 1.0, p = 0
						// gives 2.0 and p = 100 gives 0.5. GetParams applies the inverse.
						this.Gamma = (float)Math.Exp( (50.0 - tmParams[8])*Math.Log(2.0)/50 );
						this.HighlightsSmoothing = tmParams[9];
						this.ShadowsSmoothing = tmParams[10];
						this.ShadowsClipping = tmParams[11];
						this.SaturationHighlights = tmParams[13];
						this.SaturationShadows = tmParams[14];
						// Only an exact 1 in slot 15 turns the flag on.
						this.IsPano360 = tmParams[15] == 1;
						break;
					// ToneCompressor reads slot 13 as ColorSaturation, the slot DetailsEnhancer
					// uses for SaturationHighlights. Any other method gets only the three shared
					// values.
					case EToneMappingMethod.ToneCompressor:
						this.Brightness = tmParams[0];
						this.Compression = tmParams[1];
						this.Contrast = tmParams[2];
						this.ColorSaturation = tmParams[13];
						break;
				}
				this.allowFireSettingsChanged = true;
				FireSettingsChangedEvent();
			}
		}

		public override bool Equals(object obj)
		{
			ToneMappingSettings tmSettings = obj as ToneMappingSettings;
			if (tmSettings == null)
				return false;

			if (tmSettings.Method != this.Method)
				return false;

			// White and black points match within 0.005. All other values must be exactly equal.
			if (Math.Abs(tmSettings.WhitePoint - this.WhitePoint) > 0.005 || Math.Abs(tmSettings.BlackPoint - this.BlackPoint) > 0.005)
				return false;

			if (tmSettings.Temperature != this.Temperature || tmSettings.ColorSaturation != this.ColorSaturation)
				return false;

			// For DetailsEnhancer, LightSmoothing is compared when IsSmoothingLight is set and
			// Smoothing otherwise. IsPano360 and DocumentType are not part of the comparison.
			if (tmSettings.Method == EToneMappingMethod.DetailsEnhancer) {
				if (tmSettings.Luminosity != this.Luminosity ||
					tmSettings.Strength != this.Strength ||
					tmSettings.ColorSaturation != this.ColorSaturation ||
					tmSettings.MicroContrast != this.MicroContrast || 
					tmSettings.MicroSmoothing != this.MicroSmoothing || 
					tmSettings.IsSmoothingLight != this.IsSmoothingLight ||
					(tmSettings.IsSmoothingLight ? tmSettings.LightSmoothing != this.LightSmoothing : tmSettings.Smoothing != this.Smoothing) ||
					tmSettings.Gamma != this.Gamma ||
					tmSettings.HighlightsSmoothing != this.HighlightsSmoothing ||
					tmSettings.ShadowsClipping != this.ShadowsClipping ||
					tmSettings.ShadowsSmoothing != this.ShadowsSmoothing ||
					tmSettings.SaturationHighlights != this.SaturationHighlights ||
					tmSettings.SaturationShadows != this.SaturationShadows)
					return false;
			} else
			if (tmSettings.Method == EToneMappingMethod.ToneCompressor) {
				if (tmSettings.Brightness != this.Brightness || tmSettings.Compression != this.Compression || 
					tmSettings.Contrast != this.Contrast)
					return false;
			}
			return true;
		}

		public override  void SetParams(object[] tmParamsO)
		{
			// Each element must be a boxed float. The unboxing cast throws InvalidCastException
			// for any other boxed type, such as a double or an int.
			float[] tmParams = new float[tmParamsO.Length];

			for (int i = 0; i < tmParamsO.Length; i++)
				tmParams[i] = (float)tmParamsO[i];

			SetParams(tmParams);
		}

		public override float[] LoadXmpParams(string xmpFileName)
		{
			// When the base returns null, the values are read natively for the current Method and
			// added to the cache under the file name before they are applied.
			float[] tmParams = base.LoadXmpParams(xmpFileName);

			if (tmParams == null)
			{
				tmParams = InteropWrapper.GetXmpParams(xmpFileName, this.Method);
				this.AddSettingsToCache(xmpFileName, tmParams);
			}
			// The loaded values reach callers through the properties. This override always returns
			// null, not the array.
			SetParams(tmParams);
			return null;
		}

		public override void SaveXmpParams(string xmpFileName)
		{
			MiscUtils.TraceMsg("In SaveXmpParams({0})", xmpFileName);
			// The 20-slot array is built from the current properties. Slot 18 carries the method
			// number.
			float[] tmParams = GetParams();

			unsafe {
				// The array is pinned so WriteXmp receives a stable pointer. The trace calls
				// before and after the write log the array and the settings.
				fixed (float* fixedTmParams = tmParams)
				{
					// These next lines are for debugging
					MiscUtils.TraceMsg("***About to WriteXmp, fixed tmParams is: {0}\n", MiscUtils.DumpArray(tmParams));
					MiscUtils.TraceMsg("***And debug dump is:\n{0}", this.GetDebugDump());
					MiscUtils.TraceMsg("***File and method num are: {0} {1}", xmpFileName, (int)this.Method);

					InteropPM.WriteXmp(xmpFileName, (int)this.Method, fixedTmParams);
					MiscUtils.TraceMsg("***Done WriteXmp, fixed tmParams is: {0}\n", MiscUtils.DumpArray(tmParams));
				}
			}
			MiscUtils.TraceMsg("***Unfixed tmParams is:\n{0}\n", MiscUtils.DumpArray(tmParams));
			MiscUtils.TraceMsg("***And debug dump is:\n{0}", this.GetDebugDump());
		}

		public override void SetDefault()
		{
			// The native defaults depend on both the method and the document type. For
			// DetailsEnhancer, slot 5 (LightSmoothing) is set to 2.0 before the values are
			// applied.
			float[] parms = InteropWrapper.GetDefaultXmpParams((int)this.Method, (int)this.DocumentType);
			if (this.Method == EToneMappingMethod.DetailsEnhancer) {
				parms[5] = 2.0f;
			}
			this.SetParams(parms);
		}

		public override void SetSticky()
		{
			string stickyFile = this.StickyFileName;
			try
			{
				// For DetailsEnhancer, IsPano360 is taken from the registry after the load,
				// overriding whatever the sticky file held. Exceptions other than
				// XmpSettingsException propagate to the caller.
				this.LoadXmpParams(stickyFile);
				if (this.Method == EToneMappingMethod.DetailsEnhancer) {
					this.IsPano360 = RegistryAccess.ToneMap360;
				}
			}
			catch (XmpSettingsException)
			{
				// If the sticky settings fail to load, reset to default.
				this.SetDefault();
			}
		}

		public override void SaveSticky()
		{
			// Counterpart of SetSticky. The file receives the parameters, and the DetailsEnhancer
			// panorama flag also goes to the registry, which SetSticky reads back.
			this.SaveXmpParams(this.StickyFileName);
			if (this.Method == EToneMappingMethod.DetailsEnhancer) {
				RegistryAccess.ToneMap360 = this.IsPano360;
			}
		}

		// Copy from current settings
		public override XmpSettings GetCopy()
		{
			// The copy is created with the same Method before ApplySettings copies the values
			// across.
			ToneMappingSettings tms = new ToneMappingSettings(this.Method);
			tms.ApplySettings(this);
			return tms;
		}

		#region ICloneable Members
		public override object Clone()
		{
			Hashtable baseClone = (Hashtable)base.Clone();
			// The copy is built through the XmpSettings copy constructor.
			return new ToneMappingSettings(this);
		}
		#endregion

		#region private functions

		public override float [] GetParams()
		{
			MiscUtils.TraceMsg("In GetParams(Method={0})", LocalText.GetMethodName(this.Method));
			// The browser doesn't allow null strings in the array (even marshalled as a ByValArray)
			// so for right now no strings in this parameter array (not used anywhere)
			float[] tmParams = new float[20];

			// Slots 18 and 19 are written for every method. Slots a method does not use stay 0.
			tmParams[18] = (int)this.Method;
			tmParams[19] = this.IsPano360 ? 1 : 0;

			tmParams[3] = this.WhitePoint;
			tmParams[4] = this.BlackPoint;

			tmParams[12] = this.Temperature;
			switch (this.Method)
			{
				case EToneMappingMethod.DetailsEnhancer:
					tmParams[0]	= this.Luminosity;
					tmParams[1] = this.Strength;
					tmParams[2] = this.ColorSaturation;
					tmParams[5] = this.LightSmoothing;
					tmParams[6] = this.MicroContrast;
					tmParams[7] = this.MicroSmoothing;
					// The int cast truncates, so values do not round-trip exactly. Gamma 1.5 gives
					// 50 * (1 - 0.585) = 20.75, stored as 20. Reading 20 back gives 2^(30/50),
					// about 1.516.
					tmParams[8]	= (int) (50.0 * (1-Math.Log(this.Gamma)/Math.Log(2.0)));
					tmParams[9] = this.HighlightsSmoothing;
					tmParams[10] = this.ShadowsSmoothing;
					tmParams[11] = this.ShadowsClipping;
					tmParams[13] = this.SaturationHighlights;
					tmParams[14] = this.SaturationShadows;
					tmParams[15] = this.IsPano360?1:0;
					// Inverse of the slot 16 reading in SetParams: 0 means light smoothing.
					tmParams[16] = this.IsSmoothingLight ? 0 : 1;
					tmParams[17] = this.Smoothing;
					break;
				
				case EToneMappingMethod.ToneCompressor:
					tmParams[0] = this.Brightness;
					tmParams[1] = this.Compression;
					tmParams[2] = this.Contrast;
					tmParams[13] = this.ColorSaturation;
					break;
			}
			MiscUtils.TraceMsg("About to exit GetParams, tmParams are: {0}\n", MiscUtils.DumpArray(tmParams));
			return tmParams;
		}

		#endregion
	}
}
