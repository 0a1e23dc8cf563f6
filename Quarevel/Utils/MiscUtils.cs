using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Quarevel.Utils
{
	public class MiscUtils
	{
        #region Constants

        /// <summary>
        /// PathToUrl prepends this and UrlToPath requires it as an exact, case-sensitive start, so
        /// each reliably converts only the other's output.
        /// </summary>
        const string LocalFilePrefix = "file:///";
        const string TraceFile  = "tracepm.txt";
        const string TraceFile2 = "tracepm2.txt";

        #endregion Constants

        #region Help functions

        #region string related functions

        public static bool StringIsSet(string s)
        {
            return (s != null) && (s.Length > 0);
        }


        /// <summary>
        /// Builds one "label &lt;EXTS&gt;sep*.a;*.b sep" entry per label, so exts needs an entry
        /// for every label index; exts entries past labels.Length are ignored and a null entry
        /// throws.
        /// </summary>
        public static string GetFilterString(string[][] exts, string[] labels, string sep)
        {
            StringBuilder filtersList = new StringBuilder();
            for (int i = 0; i < labels.Length; i++)
            {
                StringBuilder reg      = new StringBuilder();
                StringBuilder extsList = new StringBuilder();
                for (int j = 0; j < exts[i].Length; j++)
                {
                    // The separators go in before every extension but the first, so a single
                    // extension gets neither ";" nor ", ".
                    if (reg.Length > 0)
                    {
                        reg.Append(";");
                        extsList.Append(", ");
                    }
                    reg.AppendFormat("*.{0}", exts[i][j]);
                    extsList.AppendFormat(exts[i][j].ToUpper());
                }

                // Example: label "JPEG", extensions {"jpg","jpeg"} and sep "|" give "JPEG <JPG,
                // JPEG>|*.jpg;*.jpeg|"; argument 3, the separator, is used twice.
                filtersList.AppendFormat("{0} <{1}>{3}{2}{3}", labels[i], extsList, reg, sep);
            }

            return filtersList.ToString();
        }
        /// <summary>
        /// With "\0" as the separator, every label and every pattern list is followed by a NUL
        /// character.
        /// </summary>
        public static string GetFilterString(string[][] exts, string[] labels)
        {
            return GetFilterString(exts, labels, "\0");
        }

        public static string GetImagesFiterString()
        {
            string[] labels = new string [] {GarroLio.LocalText.TextAllImagesExtensionLabel,
                                             GarroLio.QuarevelConstants.TextJpegExtensionLabel,
                                             GarroLio.QuarevelConstants.TextTiffExtensionLabel,
                                             "Radiance RGBE", "OpenEXR",
                                             GarroLio.QuarevelConstants.TextPsdExtensionLabel,
                                             "Canon RAWs",
                                             "Nikon RAWs",
                                             "Fuji RAWs",
                                             "Olympus RAWs",
                                             "Sony RAWs",
			                                 "Pentax RAWs",
                                             "Minolta RAWs",
                                             "Kodak RAWs",
                                             "Sigma RAWs",
			                                 "Panasonic RAWs",
			                                 "Digital Negative",
			                                 "Hasselblad RAWs"};
			// Slot 0 is left empty here and is filled below with the union of slots 1 to 17, for
			// the all-images label.
			string[][] exts = new string[18][];
			exts[1] = GarroLio.QuarevelConstants.JpegExtensions;
			exts[2] = GarroLio.QuarevelConstants.TiffExtensions;
			exts[3] = GarroLio.QuarevelConstants.HdrExtensions;
			exts[4] = GarroLio.QuarevelConstants.ExrExtensions;
			exts[5] = GarroLio.QuarevelConstants.PsdExtensions;
			exts[6] = GarroLio.QuarevelConstants.RawCanonExtensions;
			exts[7] = GarroLio.QuarevelConstants.RawNikonExtensions;
			exts[8] = GarroLio.QuarevelConstants.RawFujiExtensions;
			exts[9] = GarroLio.QuarevelConstants.RawOlympusExtensions;
			exts[10] = GarroLio.QuarevelConstants.RawSonyExtensions;
			exts[11] = GarroLio.QuarevelConstants.RawPentaxExtensions;
			exts[12] = GarroLio.QuarevelConstants.RawMinoltaExtensions;
			exts[13] = GarroLio.QuarevelConstants.RawKodakExtensions;
			exts[14] = GarroLio.QuarevelConstants.RawSigmaExtensions;
			exts[15] = GarroLio.QuarevelConstants.RawPanasonicExtensions;
			exts[16] = GarroLio.QuarevelConstants.RawDigitalNegativeExtensions;
			exts[17] = GarroLio.QuarevelConstants.RawHasselbladExtensions;

            // Copies the extensions in slot order without checking for duplicates, so an extension
            // listed under two labels appears twice in slot 0.
            System.Collections.ArrayList extList = new System.Collections.ArrayList();
            for(int i = 1; i < exts.Length; i++)
            {
                foreach (string ext in exts[i])
                {
                    extList.Add(ext);
                }
            }
			// RawExtensions entries are added only when absent, so they never repeat one already
			// collected.
			foreach (string ext in GarroLio.QuarevelConstants.RawExtensions) {
				if (extList.IndexOf(ext) == -1) {
					extList.Add(ext);
				}
			}
            exts[0] = (string[])extList.ToArray(typeof(string));

            string filter = MiscUtils.GetFilterString(exts, labels);
            // The first "<" and the first "\0" both belong to the first entry, as long as the
            // all-images label contains neither character.
            int extListStart = filter.IndexOf("<");

            // Cuts " <...>" from the first entry only, starting one character before "<" to drop
            // the space: "All <JPG, TIF>\0*.jpg;*.tif\0JPEG <...>" becomes "All\0*.jpg;*.tif\0JPEG
            // <...>".
            return filter.Substring(0, (extListStart - 1)) + filter.Substring(filter.IndexOf("\0"));
        }


        public static string PathToUrl(string path)
        {
            string url = null;
            if (path != null)
            {
                url = string.Format("{0}{1}", LocalFilePrefix, path.Replace("\\", "/"));
            }
            return url;
        }

        public static string UrlToPath(string url)
        {
            string path = null;
            if ((url != null) && (url.StartsWith(LocalFilePrefix)))
            {
                path = url.Substring(LocalFilePrefix.Length).Replace("/", "\\");
            }
            return path;
        }

        /// <summary>
        /// Character 160 is the no-break space; FormattedUrlToUrl swaps it back to an ordinary
        /// space. Both throw on null.
        /// </summary>
        public static string UrlToFormattedUrl(string url)
        {
            return url.Replace(' ', (char)160);
        }

        public static string FormattedUrlToUrl(string url)
        {
            return url.Replace((char)160, ' ');
        }

        /// <summary>
        /// Reads 8-bit characters packed two to a char element, stopping at the first element that
        /// is entirely zero.
        /// </summary>
        public static string GetStringFromArrayOfChar8(char[] str8In16)
        {
            int length = 0;
            while ((length < str8In16.Length) && (str8In16[length] != 0))
            {
                length++;
            }
            // len counts bytes, two for each char counted above.
            int len = length * 2;
            char[] str8 = new char[len];
            unsafe
            {
                fixed (char* pStr8 = str8, pStr8In16 = str8In16)
                {
                    // The byte order follows the machine: on little-endian, char 0x4241 gives 'A'
                    // then 'B'. An odd-length text such as "ABC" packed as 0x4241, 0x0043, 0x0000
                    // yields "ABC\0", because the zero high byte of the second element is copied
                    // too.
                    byte* pbStr8In16 = (byte*)pStr8In16;
                    for (int i = 0; i < len; i++)
                    {
                        pStr8[i] = (char)(pbStr8In16[i]);
                    }
                }
            }
            return new string(str8);
        }

        /// <summary>
        /// Maps each byte straight to the char of the same code and does not stop at zero bytes; a
        /// null array gives an empty string.
        /// </summary>
        public static string GetStringFromArrayOfChar8(byte[] str8)
        {
            StringBuilder buffer = new StringBuilder();
            for (int i = 0; (str8 != null) && (i < str8.Length); i++)
            {
                buffer.Append((char)str8[i]);
            }
            return buffer.ToString();
        }

        #endregion String related functions

        #region Exposure values

        /// <summary>
        /// Accepts "1.5", "2/3", "1 2/3" or "-1 2/3"; float.Parse uses the current culture, so the
        /// decimal separator follows it.
        /// </summary>
        public static float DetermineValueEV(string txtEV)
        {
            txtEV = txtEV.Trim();
            // The "/" must come after the first character; "/3" goes to float.Parse and throws.
            bool isFraction = txtEV.IndexOf("/") > 0;
            if (!isFraction)
            {
                return float.Parse(txtEV);
            }

            // Only one space between the whole part and the fraction works: "1  2/3" leaves an
            // empty fraction, and parsing it throws.
            string[] parts = txtEV.Split(" ".ToCharArray());
            string fraction = parts[0];
            int wholePart = 0;
            int sign = 1;
            if (parts.Length > 1)
            {
                fraction = parts[1];
                // For "-1 2/3" the fraction takes the whole part's sign: -1 - 0.667 = -1.667.
                wholePart = int.Parse(parts[0]);
                // The sign is read from the text, not from wholePart, so "-0 1/3" still gives 0 +
                // -1 * 1/3 = -0.333.
                if (parts[0].StartsWith("-"))
                    sign = -1;
            }

            string[] fractionParts = fraction.Split("/".ToCharArray());
            // Example: "1 2/3" gives 1 + 1 * 2 / 3 = 1.667; a zero denominator gives infinity from
            // float division.
            return wholePart + sign * float.Parse(fractionParts[0]) / float.Parse(fractionParts[1]);
        }

        #endregion Exposure values

        #region GUI related

        /// <summary>
        /// The Unix branch wraps the url in quotes so a path with spaces reaches xdg-open as one
        /// argument.
        /// </summary>
        public static void OpenUrlInBrowser(string url)
        {
            // Mono on Linux starts no document itself: the desktop's opener gets the path.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", "\"" + url + "\"");
            else
                Process.Start(url);
        }

        public static void ShowHelp(GarroLio.EHelpLink lnk)
        {
            OpenUrlInBrowser(GetHelpPath(lnk));
        }

        /// <summary>
        /// MainApplicationPath is joined without a separator, so it must already end with one;
        /// values not listed give null.
        /// </summary>
        public static string GetHelpPath(GarroLio.EHelpLink lnk)
        {
            switch (lnk)
            {
                case GarroLio.EHelpLink.Topics:
                    return string.Format("{0}QuarevelHelp.html", GarroLio.RegistryAccess.MainApplicationPath);
                case GarroLio.EHelpLink.Tutorial:
                    return string.Format("{0}Tutorial\\index.html", GarroLio.RegistryAccess.MainApplicationPath);
                case GarroLio.EHelpLink.Online:
                    return GarroLio.LocalText.UrlSupport;
                case GarroLio.EHelpLink.Manual:
                    return string.Format("{0}QuarevelProManual.pdf", GarroLio.RegistryAccess.MainApplicationPath);
                case GarroLio.EHelpLink.FAQ:
                    return GarroLio.LocalText.UrlFAQ;
                case GarroLio.EHelpLink.DeghostTutorial:
                    return string.Format("{0}Tutorial\\Deghost\\step1.html", GarroLio.RegistryAccess.MainApplicationPath);
                default:
                    return null;
            }
        }

        #endregion GUI related

        #region Other misc fuctions

        /// <summary>
        /// Parses the leading digits only: "12b" gives 12. No leading digit, a null part or
        /// overflow makes int.Parse or indexing throw, which is caught and turns into 0.
        /// </summary>
        private static int GetVersionNumber(string versionPart)
        {
            try
            {
                int posAfterNumber = 0;

                for(posAfterNumber = 0; posAfterNumber < versionPart.Length; posAfterNumber++)
                {
                    if ((versionPart[posAfterNumber] < '0') || (versionPart[posAfterNumber] > '9'))
                    {
                        break;
                    }
                }
                return int.Parse(versionPart.Substring(0, posAfterNumber));
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// "1.2.3" gives {1, 2, 3, 0}; missing parts stay 0, and a fifth part indexes past the four
        /// slots and throws.
        /// </summary>
        public static int[] GetVersion(string version)
        {
            string[] version1Parts = version.Split(".".ToCharArray());
            if (version1Parts.Length > 0)
            {
                int[]  nVersion1 = new int[4];

                for (int i = 0; i < nVersion1.Length; i++)
                {
                    nVersion1[i] = 0;
                }

                for (int i = 0; i < version1Parts.Length; i++)
                {
                    nVersion1[i] = GetVersionNumber(version1Parts[i]);
                }

                return nVersion1;
            }
            return null;
        }
        /// <summary>
        /// Compares part by part and the first difference decides, numerically: "1.10" is newer
        /// than "1.9", and "2.1" to "2.1.1" is newer, while equal versions give false.
        /// </summary>
        public bool IsVersionMoreRecent(string curVersion, string newVersion)
        {
            int[] v1 = GetVersion(curVersion);
            int[] v2 = GetVersion(newVersion);

            for (int i = 0; i < v1.Length; i++)
            {
                if (v2[i] > v1[i])
                {
                    return true;
                }
                if (v2[i] < v1[i])
                {
                    return false;
                }
            }
            return false;
        }

        public static bool IsDefaultCulture
        {
            // Application.CurrentCulture reads the current thread's culture, so this follows any
            // change made to that thread's culture.
            get{ return (System.Windows.Forms.Application.CurrentCulture.LCID == 1033); }
        }

        #endregion Other misc fuctions

        #region Performance testing and debug functions

        public static string TraceFileName
        {
            // Joins the Personal special folder and the file name with a backslash.
            get {return  String.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), TraceFile);}
        }
        public static string TraceFileName2
        {
            get {return  String.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), TraceFile2);}
        }

        public static string PerfLogFileName
        {
            get { return String.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), PerfLogFile); }
        }
        private const string PerfLogFile = "perftest.txt";

        private static Process curProc;
        /// <summary>
        /// Fetched on first use and reused afterwards; the ProcessName it supplies names the
        /// PrivateBytes counter instance.
        /// </summary>
        private static Process CurrentProcess
        {
            get
            {
                if (curProc == null)
                {
                    curProc = Process.GetCurrentProcess();
                }
                return curProc;
            }
        }

        private static long maxMan = 0;
        private static long maxPbs = 0;
        private static long curMesure = 0;
        private static long curMan = 0;

        public static void InitTrace()
        {
        }

        /// <summary>
        /// Creates an empty log file if none exists and closes the stream at once, so no handle
        /// stays open.
        /// </summary>
        public static void InitPerfLogTrace()
        {
            FileInfo perfLogFile = new FileInfo(PerfLogFileName);

            if (! perfLogFile.Exists)
            {
                FileStream fs = perfLogFile.Create();
                fs.Close();
            }

            if (perfLogFile.Exists)
            {
                TracePerf("Initializing perf trace at {0}", DateTime.Now.ToString());
            }
        }


        public static void TraceMsg(string msg, params object[] parms)
        {
            TraceMsg(false, msg, parms);
        }

        /// <summary>
        /// Empty body: every TraceMsg and TracePerf call formats nothing and writes nothing, though
        /// its arguments are still evaluated.
        /// </summary>
        public static void TraceMsg(bool showTrace, string msg, params object[] parms)
        {
        }

        public static void TracePerf(string msg, params object[] parms)
        {
        }
        /// <summary>
        /// Always false.
        /// </summary>
        public static bool TraceToFile
        {
            get { return false; }
        }

        /// <summary>
        /// Empty body, the target of both shorter overloads.
        /// </summary>
        public static void TraceMemory(string msg, int estMem)
        {
        }

        public static void TraceMemory(string msg)
        {
            TraceMemory(msg, 0);
        }

        public static void TraceMemory()
        {
            TraceMemory(string.Empty);
        }

        public static void TraceEnvironment()
        {
            TraceMsg("Environment info: {0} - {1} - {2}", Environment.OSVersion, Environment.Version,
                Environment.WorkingSet);
        }

        /// <summary>
        /// Any failure, such as a missing category, counter or instance, returns 0 rather than
        /// throwing.
        /// </summary>
        public static long GetPerformanceCounter(string cat, string count, string inst)
        {
            try
            {
                System.Diagnostics.PerformanceCounter cc = new System.Diagnostics.PerformanceCounter(cat, count, inst);
                // NextValue gives a single sample, and Convert.ToInt64 rounds it to the nearest
                // whole number.
                return Convert.ToInt64(cc.NextValue());
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        public static long GetPerformanceCounter(string cat, string count)
        {
            try
            {
                System.Diagnostics.PerformanceCounter cc = new System.Diagnostics.PerformanceCounter(cat, count);
                return Convert.ToInt64(cc.NextValue());
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        public static long PrivateBytes
        {
            get
            {
                try
                {
                    // Counter failures already return 0 inside GetPerformanceCounter, so -1 only
                    // results when reading the process or its name throws.
                    return GetPerformanceCounter("Process", "Private Bytes", CurrentProcess.ProcessName);
                }
                catch (Exception ex)
                {
                    TraceMsg("Got exception while getting private bytes: {0}", ex);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Reads the instance named "Quarevel", whatever the current process is called.
        /// </summary>
        public static long VirtualBytes
        {
            get
            {
                return GetPerformanceCounter("Process", "Virtual Bytes", "Quarevel");
            }
        }

        /// <summary>
        /// Example: {5, 6, 7} with start 1 and end 10 gives "[1]=6, [2]=7".
        /// </summary>
        public static string DumpArrayRange(Array arr, int start, int end)
        {
            StringBuilder buffer = new StringBuilder("");
            // Only end is clamped: a negative start throws, and a null element throws at ToString.
            if (end >= arr.Length) {end = arr.Length;}
            if (start < end)
            {
                for (int i = start; i < end; i++)
                {
                    if (buffer.Length > 0)
                    {
                        buffer.Append(", ");
                    }

                    buffer.AppendFormat("[{0}]={1}", i, arr.GetValue(i).ToString());
                }
            }
            return buffer.ToString();
        }

        public static string DumpArrayStart(Array arr, int end)
        {
            return DumpArrayRange(arr, 0, end);
        }

        public static string DumpArray(Array arr)
        {
            // A null array is written as "null" and does not throw.
            if (arr != null) { return DumpArrayRange(arr, 0, arr.Length); }
            else { return "null"; }
        }

        /// <summary>
        /// Has no bounds check: the caller must ensure ptr is readable from byte start up to end;
        /// pointer {9, 8} with 0 and 2 gives "[0]=9, [1]=8".
        /// </summary>
        public unsafe static string DumpPtrAsByteRange(IntPtr ptr, int start, int end)
        {
            byte* pbts = (byte *)ptr.ToPointer();
            StringBuilder buffer = new StringBuilder("");
            if (start < end)
            {
                for (int i = start; i < end; i++)
                {
                    if (buffer.Length > 0)
                    {
                        buffer.Append(", ");
                    }

                    buffer.AppendFormat("[{0}]={1}", i, pbts[i]);
                }
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Reads the value under "General" and sends a description of it to TraceMsg; only
        /// SystemException is caught, and other exceptions propagate.
        /// </summary>
        public static void TraceRegObject(string key)
        {
            object obj = null;
            try
            {
                obj = GarroLio.RegistryAccess.GetQuarevelKey("General", key);
            }
            catch (SystemException ex)
            {
                TraceMsg("Recovered reg obj for {1} from {0}", ex, key);
            }
            if (obj != null)
            {
                try
                {
                    TraceMsg("obj for {0} is {1} of type {2}", key, obj.ToString(), obj.GetType());
                    if (obj.GetType() == typeof(byte[]))
                    {
                        StringBuilder buf = new StringBuilder("");
                        byte[] bts = (byte[])obj;
                        // Bytes are joined with no separator, so {1, 23} and {12, 3} both show as
                        // "123".
                        for (int i = 0; i < bts.Length; i++)
                        {
                            buf.Append(bts[i]);
                        }
                        TraceMsg("bts={0}", buf);
                    }
                }
                catch (SystemException ex)
                {
                    TraceMsg("Recovered reg obj for {1} from {0}", ex, key);
                }
            }
            else
            {
                TraceMsg("Got null value for " + key);
            }
        }

        public static Process Process2Monitor 
        { 
            get { return process2Monitor; }
            // maxProcessMemory is reset only when a process was already set; the first assignment
            // keeps its current value.
            set {
                if (process2Monitor != null)
                {
                    maxProcessMemory = 0;
                }
                process2Monitor = value;
            }
        }
        static Process process2Monitor;

        /// <summary>
        /// Public and static: any code can write it, and the Process2Monitor setter zeroes it.
        /// </summary>
        public static long maxProcessMemory;

        #endregion Performance testing and debug functions
        #endregion help functions
    }
}
