/*
 * Reads and writes the program's settings in the current user's registry, one subkey per section
 * under a fixed root, with most settings in the General section. Every getter reads the registry
 * anew on each access and gives its default when the key or value is missing or has another type;
 * setters create the key when needed, and a null value deletes the entry. The nested settings
 * classes hold no state, and the properties that return them build a new instance on each call.
 * Path properties join folder names onto the program's folder or onto per-user application-data
 * folders, and the latter are created on access.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Quarevel.Utils;

namespace GarroLio
{
    /// <summary>
    /// Application settings, kept in the current user's registry under Software\Quarevel\(section);
    /// a missing value gives its default.
    /// </summary>
    public static class RegistryAccess
    {
        private const string RootKey = @"Software\Quarevel\";
        private const string General = "General";

        /// <summary>
        /// Settings of the batch window.
        /// </summary>
        public class BatchSettingsData
        {
            public string SourcePath
            {
                get { return GetString("Batch", "SourcePath", DefaultFolder); }
                set { SetValue("Batch", "SourcePath", value, RegistryValueKind.String); }
            }
        }

        /// <summary>
        /// Settings of the combination processes (HDR generation, fusion).
        /// </summary>
        public class CombinationSettingsData
        {
            /// <summary>
            /// Noise reduction strength in percent for the given process, 100 by default.
            /// </summary>
            public int GetNoiseReductionStrength(string processName)
            {
                return GetInt("Combination", processName + "NoiseReductionStrength", 100);
            }
        }

        #region Helpers
        public static object GetQuarevelKey(string section, string key)
        {
            // OpenSubKey opens the key read-only and gives null for a missing section, so both a
            // missing section and a missing value give null. The value comes back as stored: an
            // int for DWord, a string for String, a string[] for MultiString.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RootKey + section))
                return rk == null ? null : rk.GetValue(key);
        }

        private static void SetValue(string section, string key, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key for writing and creates it first when missing, so a first
            // write into a new section works.
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RootKey + section))
            {
                // Passing false to DeleteValue keeps a missing value from throwing, so clearing a
                // setting that was never written does nothing.
                if (value == null)
                    rk.DeleteValue(key, false);
                else
                    rk.SetValue(key, value, kind);
            }
        }

        private static int GetInt(string section, string key, int def)
        {
            object o = GetQuarevelKey(section, key);
            // Only a boxed int counts: a value stored as the String "5" or as a QWord gives the
            // default.
            return o is int ? (int)o : def;
        }

        private static int GetInt(string key, int def) { return GetInt(General, key, def); }
        private static void SetInt(string key, int value) { SetValue(General, key, value, RegistryValueKind.DWord); }
        /// <summary>
        /// The default is stored as 1 or 0 and read back the same way, and any non-zero DWord, for
        /// example 2, reads as true.
        /// </summary>
        private static bool GetBool(string key, bool def) { return GetInt(key, def ? 1 : 0) != 0; }
        private static void SetBool(string key, bool value) { SetInt(key, value ? 1 : 0); }

        private static string GetString(string section, string key, string def)
        {
            // A value of any type other than string, such as a DWord, gives the default, as a
            // missing value does.
            return GetQuarevelKey(section, key) as string ?? def;
        }

        private static string GetString(string key, string def) { return GetString(General, key, def); }
        private static void SetString(string key, string value) { SetValue(General, key, value, RegistryValueKind.String); }

        /// <summary>
        /// The folder with a trailing separator, created when missing.
        /// </summary>
        private static string UserFolder(string name)
        {
            // Gives the user's application-data folder, then Quarevel, then the name.
            // CreateDirectory does nothing when the folder already exists, so each read of the
            // settings paths checks the disk and may create the folder.
            string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarevel"), name);
            Directory.CreateDirectory(path);
            return path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// My Pictures is the fallback folder for the batch source path and for the last open
        /// directory.
        /// </summary>
        private static string DefaultFolder { get { return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); } }
        #endregion

        #region Paths
        /// <summary>
        /// Folder of the running program, with a trailing separator.
        /// </summary>
        public static string MainApplicationPath
        {
            // GetEntryAssembly can be null when managed code is called from a host that is not
            // managed, and the executing assembly, the one holding this class, takes its place.
            get { return Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location) + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// Built-in presets ship beside the program.
        /// </summary>
        public static string BuiltinSettingsPath { get { return MainApplicationPath + "Presets" + Path.DirectorySeparatorChar; } }
        public static string IccProfilesPath { get { return MainApplicationPath + "Profiles" + Path.DirectorySeparatorChar; } }
        public static string XmpSettingsPath { get { return UserFolder("Settings"); } }
        public static string XmpSettingsStickyPath { get { return UserFolder("Sticky"); } }
        public static string XmpSettingsSuffixSticky { get { return "_sticky"; } }

        public static string ProgramFilesPathFor64Bits
        {
            // On 64-bit Windows, ProgramW6432 names the 64-bit Program Files folder even in a
            // 32-bit process, where SpecialFolder.ProgramFiles gives the x86 folder; where the
            // variable is not set, the ProgramFiles folder is used.
            get { return Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); }
        }

        public static string LastOpenDirectory
        {
            get { return GetString("LastOpenDirectory", DefaultFolder); }
            set { SetString("LastOpenDirectory", value); }
        }
        #endregion

        #region Platform
        public static int NumberOfProcessors { get { return Environment.ProcessorCount; } }
        /// <summary>
        /// Without a stored value, every processor the machine reports is used.
        /// </summary>
        public static int NumberOfProcessorsToUse { get { return GetInt("NumberOfProcessorsToUse", Environment.ProcessorCount); } }
        /// <summary>
        /// Version 6 is Vista, so this is true for Vista and every later NT version.
        /// </summary>
        public static bool IsVista { get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; } }
        public static bool IsWindows98Like { get { return Environment.OSVersion.Platform == PlatformID.Win32Windows; } }
        public static bool IsMachine64Bits { get { return Environment.Is64BitOperatingSystem; } }
        public static bool IsPlatform64Bits { get { return Environment.Is64BitProcess; } }
        #endregion

        #region Settings
        /// <summary>
        /// A new wrapper on each call; it caches nothing, so its values always come from the
        /// registry when they are read.
        /// </summary>
        public static BatchSettingsData BatchSettings { get { return new BatchSettingsData(); } }
        public static CombinationSettingsData CombinationSettings { get { return new CombinationSettingsData(); } }
        /// <summary>
        /// The stored int is cast without a check, so a number with no member gives an enum value
        /// that no name matches.
        /// </summary>
        public static EBlendingType BlendingType { get { return (EBlendingType)GetInt("BlendingType", (int)EBlendingType.HdrStackAdjust); } }
        public static EBracketDefaultNamingType BracketDefaultNameType { get { return (EBracketDefaultNamingType)GetInt("BracketDefaultNameType", 0); } }
        public static bool ConsiderTiffAsRaw { get { return GetBool("ConsiderTiffAsRaw", false); } }
        public static EColorProfile DefaultColorProfile { get { return (EColorProfile)GetInt("DefaultColorProfile", (int)EColorProfile.SRgb); } }
        /// <summary>
        /// Colour temperature for raw files; 0 keeps the camera's.
        /// </summary>
        public static int DefaultWhiteBalance { get { return GetInt("DefaultWhiteBalance", 0); } }
        /// <summary>
        /// The default 0 has no member of its own: it is the default quality, and only 2 means
        /// Preview.
        /// </summary>
        public static EDemosaicingQuality DemosaicingQuality { get { return (EDemosaicingQuality)GetInt("DemosaicingQuality", 0); } }
        public static int JpegQuality { get { return GetInt("JpegQuality", 100); } }
        public static int LargeFileTriggerMP { get { return GetInt("LargeFileTriggerMP", (int)QuarevelConstants.ToneMapHDRLargeImageMPix); } }
        public static bool PhotoNamingAppendSuffix { get { return GetBool("PhotoNamingAppendSuffix", true); } }
        public static string PhotoNamingCustomSuffix { get { return GetString("PhotoNamingCustomSuffix", string.Empty); } }
        public static EDefaultNameSuffixType PhotoNamingSuffixType { get { return (EDefaultNameSuffixType)GetInt("PhotoNamingSuffixType", (int)EDefaultNameSuffixType.Auto); } }
        public static bool RawCorrectCA { get { return GetBool("RawCorrectCA", false); } }
        /// <summary>
        /// Without a stored value this is Off, -1, and a DWord of -1 reads back as the int -1.
        /// </summary>
        public static ENoiceReductionMode RawReduceNoise { get { return (ENoiceReductionMode)GetInt("RawReduceNoise", (int)ENoiceReductionMode.Off); } }
        /// <summary>
        /// The registry value name is spelled differently from the property name.
        /// </summary>
        public static int RawReduceNoiseStrenth { get { return GetInt("RawReduceNoiseStrength", 100); } }
        public static string RegistrationKey { get { return GetString("RegistrationKey", string.Empty); } }
        public static string TagKeyword { get { return GetString("TagKeyword", string.Empty); } }
        public static bool UsePreviousSettings { get { return GetBool("UsePreviousSettings", true); } }

        public static bool ExportEnabled
        {
            get { return GetBool("ExportEnabled", false); }
            // Boolean setters store a DWord of 1 or 0 under General, which is what GetBool reads.
            set { SetBool("ExportEnabled", value); }
        }

        public static int ExportProgramsIndex
        {
            get { return GetInt("ExportProgramsIndex", 0); }
            set { SetInt("ExportProgramsIndex", value); }
        }

        public static string ExportProgramsListString
        {
            get { return GetString("ExportProgramsList", string.Empty); }
            set { SetString("ExportProgramsList", value); }
        }

        public static bool SaveSettingsWithImage
        {
            get { return GetBool("SaveSettingsWithImage", false); }
            set { SetBool("SaveSettingsWithImage", value); }
        }

        public static bool ToneMap360
        {
            get { return GetBool("ToneMap360", false); }
            set { SetBool("ToneMap360", value); }
        }

        public static bool ToneMappingToneSettingsDisclosed
        {
            get { return GetBool("ToneMappingToneSettingsDisclosed", true); }
            set { SetBool("ToneMappingToneSettingsDisclosed", value); }
        }

        public static bool ToneMappingColorSettingsDisclosed
        {
            get { return GetBool("ToneMappingColorSettingsDisclosed", false); }
            set { SetBool("ToneMappingColorSettingsDisclosed", value); }
        }

        public static bool ToneMappingSmoothingSettingsDisclosed
        {
            get { return GetBool("ToneMappingSmoothingSettingsDisclosed", false); }
            set { SetBool("ToneMappingSmoothingSettingsDisclosed", value); }
        }
        #endregion

        #region Temporary files and programs
        /// <summary>
        /// Temporary files to delete at the next start; null clears the list.
        /// </summary>
        public static string[] TemporaryFiles
        {
            // Only a MultiString comes back as string[]; any other stored type, or no value, gives
            // null.
            get { return GetQuarevelKey(General, "TemporaryFiles") as string[]; }
            // A MultiString is written; assigning null deletes the value through SetValue.
            set { SetValue(General, "TemporaryFiles", value, RegistryValueKind.MultiString); }
        }

        public static void RemoveTemporaryFile(string fileName)
        {
            // With no list stored, nothing is written.
            string[] files = TemporaryFiles;
            if (files != null)
                TemporaryFiles = Array.FindAll(files, f => f != fileName);
        }

        /// <summary>
        /// Programs registered under Software\Quarevel\Programs: value name = program name, value =
        /// its folder.
        /// </summary>
        public static ApplicationItem[] GetInstalledApplications()
        {
            // A missing Programs key gives an empty array.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RootKey + "Programs"))
            {
                string[] names = rk == null ? new string[0] : rk.GetValueNames();
                // ConvertAll runs at once, so rk is read before the using block disposes it. A
                // value that is not a string gives the item a null folder.
                return Array.ConvertAll(names, n => new ApplicationItem(rk.GetValue(n) as string, n));
            }
        }
        #endregion
    }
}
