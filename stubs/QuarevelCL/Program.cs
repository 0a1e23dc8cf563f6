// Stand-in of the product's command-line engine QuarevelCL.exe, which BatchProcessor starts once per set of photos.
// It reads the switches BatchProcessor.BuildArguments writes and the set's files, does each wanted result through this
// project's own classes (HdrGenerator, Blender, ToneMapper with the given .xmp settings), saves them in the asked folder
// and format, prints on standard output the stage codes BatchProcessor.TreatCode reads (5000 once a result is written)
// and exits 0, or with a negative code BatchProcessor.TreatReturnCode knows. Results pass through the same licence
// check as in the program (PostProcess). JPEGs end at the quality -j asks: PhotoImage.SaveAsJpeg writes them at the
// program's own preference, then their picture is encoded again at -j, their metadata segments kept.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using AldeFen;
using AldeFen.Processing;
using GarroLio;
using GarroLio.Exceptions;

namespace QuarevelCL
{
    internal static class Program
    {
        // Switches followed by a value; the other switches are flags, and what is not a switch is an input file.
        private static readonly string[] ValueSwitches = { "-mp", "-e", "-ef", "-nr", "-cu", "-wb", "-co", "-2a", "-2b", "-2s", "-2c",
            "-2w", "-2k", "-2m", "-4r", "-4s", "-4c", "-x1", "-x2", "-k", "-r", "-n", "-q", "-o", "-bi", "-h", "-j", "-s", "-d" };

        private static Dictionary<string, string> values = new Dictionary<string, string>();
        private static List<string> flags = new List<string>();
        private static List<string> files = new List<string>();
        private static string outputName;
        private static bool written;

        private static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (Array.IndexOf(ValueSwitches, args[i]) >= 0 && i + 1 < args.Length)
                    values[args[i]] = values.ContainsKey(args[i]) ? values[args[i]] + " " + args[++i] : args[++i];
                else if (args[i] == "-ns" && i + 2 < args.Length)
                {
                    values["-n"] = args[++i];
                    values["-ns"] = args[++i];
                }
                else if (args[i].StartsWith("-"))
                    flags.Add(args[i]);
                else
                    files.Add(args[i]);
            }
            try
            {
                return Run();
            }
            catch (OutOfMemoryException)
            {
                return -4;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return -112;
            }
        }

        private static int Run()
        {
            HdrGenerator set = new HdrGenerator();
            try
            {
                set.InputPhotos = Open();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return -110;
            }
            try
            {
                set.CheckIntegrity();
            }
            catch (QuarevelException e)
            {
                Console.WriteLine(e.Message);
                return e.Message.Contains(LocalText.TextMsgErrDim) ? -201 : e.Message.Contains(LocalText.TextMsgErrChannels) ? -202
                    : e.Message.Contains(LocalText.TextMsgErrDepth) ? -203 : -112;
            }
            bool toneMap = values.ContainsKey("-x1") || values.ContainsKey("-x2");
            if ((flags.Contains("-3") || toneMap) && set.ExifMissing() != EExposureInfo.NoChange)
                return -111;
            outputName = Name(set.GetSetOutputFileName());
            bool align = flags.Exists(delegate (string f) { return f.StartsWith("-a"); });
            if (align)
                Console.WriteLine(1010);

            if (flags.Contains("-3") || toneMap)
            {
                set.AlignImages = align;
                Console.WriteLine(1103);
                set.ExecuteProcess();
                PhotoImage hdr = set.OutputPhoto;
                if (flags.Contains("-3") && !Value("-h").Contains("remove"))
                    Save(hdr, set.FileSuffix, Value("-h").Contains("exr") ? EImageFormatType.EXR : EImageFormatType.HDR);
                if (values.ContainsKey("-x1"))
                    ToneMap(hdr, EToneMappingMethod.DetailsEnhancer, values["-x1"], 1201);
                if (values.ContainsKey("-x2"))
                    ToneMap(hdr, EToneMappingMethod.ToneCompressor, values["-x2"], 1202);
            }
            if (flags.Contains("-0"))
                Blend(EBlendingType.Average, align, 1100);
            if (flags.Contains("-1"))
                Blend(EBlendingType.HdrStack, align, 1101);
            if (values.ContainsKey("-2a"))
                Blend(EBlendingType.HdrStackAdjust, align, 1102);
            if (values.ContainsKey("-4r"))
                Blend(EBlendingType.HdrStackIntensive, align, 1104);

            if (written)
                Console.WriteLine(5000);
            return 0;
        }

        private static PhotoImage[] Open()
        {
            PhotoImage[] photos = new PhotoImage[files.Count];
            for (int i = 0; i < photos.Length; i++)
                photos[i] = new PhotoImage(files[i], false);
            return photos;
        }

        private static string Value(string key)
        {
            return values.ContainsKey(key) ? values[key] : String.Empty;
        }

        private static float Number(string key)
        {
            return Single.Parse(Value(key), System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>The set's name after the naming type: 1/2 the set number first (long/short), 3/4 last, 9 the folder's name.</summary>
        private static string Name(string first)
        {
            string number = Value("-q").PadLeft(2, '0');
            switch (Value("-n"))
            {
                case "1": first = "Set" + number + "_" + first; break;
                case "2": first = number + "_" + first; break;
                case "3": first = first + "_Set" + number; break;
                case "4": first = first + "_" + number; break;
                case "9": first = Value("-o"); break;
            }
            return first + Value("-ns");
        }

        private static void ToneMap(PhotoImage hdr, EToneMappingMethod method, string xmpFile, int code)
        {
            ToneMapper toneMapper = new ToneMapper(method);
            toneMapper.LoadXmpParams(xmpFile);
            toneMapper.InputPhoto = hdr;
            Console.WriteLine(code);
            toneMapper.ExecuteProcess();
            SaveLdr(toneMapper.OutputPhoto, toneMapper.FileSuffix + "_" + LocalText.GetMethodNameShort(method));
        }

        private static void Blend(EBlendingType type, bool align, int code)
        {
            Blender blender = new Blender(type);
            blender.InputPhotos = Open();
            blender.AlignImages = align;
            if (type == EBlendingType.HdrStackAdjust)
            {
                blender.CurrentSettings.AdjustAccentuation = Number("-2a");
                blender.CurrentSettings.AdjustBlendingPoint = Number("-2b");
                blender.CurrentSettings.AdjustShadows = Number("-2s");
                blender.CurrentSettings.AdjustColorSaturation = Number("-2c");
                blender.CurrentSettings.AdjustWhiteClip = Number("-2w");
                blender.CurrentSettings.AdjustBlackClip = Number("-2k");
                blender.CurrentSettings.AdjustMidtone = Number("-2m");
                blender.CurrentSettings.Is360 = flags.Contains("-p");
            }
            if (type == EBlendingType.HdrStackIntensive)
            {
                blender.CurrentSettings.IntensiveRadius = (int)Number("-4r");
                blender.CurrentSettings.IntensiveStrength = Number("-4s");
                blender.CurrentSettings.IntensiveColorSaturation = Number("-4c");
            }
            Console.WriteLine(code);
            blender.ExecuteProcess();
            SaveLdr(blender.OutputPhoto, blender.FileSuffix + "_" + LocalText.GetMethodNameShort(type));
        }

        /// <summary>16-bit results: TIFF keeps 16 bits when asked (-bi 16); JPEG and 8-bit TIFF go through From16To8.</summary>
        private static void SaveLdr(PhotoImage photo, string suffix)
        {
            bool tiff = Value("-s") == "tif";
            if (photo.BitsPerSample == 16 && !(tiff && Value("-bi") == "16"))
                photo.From16To8();
            Save(photo, suffix, tiff ? EImageFormatType.TIFF : EImageFormatType.JPEG);
        }

        private static void Save(PhotoImage photo, string suffix, EImageFormatType format)
        {
            string extension = format == EImageFormatType.JPEG ? ".jpg" : format == EImageFormatType.TIFF ? ".tif"
                : format == EImageFormatType.EXR ? ".exr" : ".hdr";
            photo.FileName = Value("-d") + outputName + suffix + extension;
            if (photo.Save(format))
            {
                written = true;
                if (format == EImageFormatType.JPEG && values.ContainsKey("-j"))
                    EncodeAgain(photo.FileName, Int32.Parse(values["-j"]));
            }
        }

        /// <summary>The JPEG's picture encoded again at the quality; its start and APPn segments (JFIF, EXIF, ICC, IPTC, settings) stay.</summary>
        private static void EncodeAgain(string file, int quality)
        {
            byte[] saved = File.ReadAllBytes(file);
            MemoryStream again = new MemoryStream();
            using (Bitmap bmp = new Bitmap(new MemoryStream(saved)))
            {
                EncoderParameters prm = new EncoderParameters(1);
                prm.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                bmp.Save(again, Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid), prm);
            }
            byte[] picture = again.ToArray();
            using (FileStream f = File.Create(file))
            {
                f.Write(saved, 0, Head(saved));
                f.Write(picture, Head(picture), picture.Length - Head(picture));
            }
        }

        /// <summary>Length of the start marker and the APPn segments after it.</summary>
        private static int Head(byte[] jpeg)
        {
            int p = 2;
            while (jpeg[p] == 0xFF && jpeg[p + 1] >= 0xE0 && jpeg[p + 1] <= 0xEF)
                p += 2 + (jpeg[p + 2] << 8 | jpeg[p + 3]);
            return p;
        }
    }
}
