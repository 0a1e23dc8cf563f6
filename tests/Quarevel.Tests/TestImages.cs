using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using AldeFen;
using BitMiracle.LibTiff.Classic;
using GarroLio;

namespace Quarevel.Tests
{
    /// <summary>
    /// Test data in a temporary folder (deleted on Dispose): a two-colour picture in each format the program opens, and a
    /// scene of three grey bands photographed at any exposure, as JPEG with EXIF.
    /// </summary>
    public sealed class TestImages : IDisposable
    {
        public const int W = 33, H = 20;
        // Rows 0-9 Top, rows 10-19 Bottom. The HDR files hold these colours divided by 64 (RGBE bytes R, G, B, 130).
        public static readonly Color Top = Color.FromArgb(200, 40, 20), Bottom = Color.FromArgb(30, 90, 220);
        // Relative radiance of the scene's left, middle and right bands.
        public static readonly double[] Bands = { 0.02, 0.1, 0.5 };

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "quarevel-tests-" + Guid.NewGuid().ToString("N"));

        public TestImages()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>Writes the two-colour picture as name (photo.jpg, photo.bmp, photo8.tif, photo16.tif, image.hdr, image.exr, image32.tif).</summary>
        public string Make(string name)
        {
            string file = PathOf(name);
            if (name == "image.exr" || name == "image32.tif")
            {
                PhotoImage hdr = new PhotoImage(Make("image.hdr"), false);
                hdr.LoadBuffer();
                hdr.FileName = file;
                hdr.Save(name == "image.exr" ? EImageFormatType.EXR : EImageFormatType.TIFF32);
            }
            else if (name == "image.hdr")
            {
                using (FileStream f = File.Create(file))
                {
                    byte[] header = Encoding.ASCII.GetBytes("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y " + H + " +X " + W + "\n");
                    f.Write(header, 0, header.Length);
                    for (int y = 0; y < H; y++)
                        for (int x = 0; x < W; x++)
                        {
                            Color c = ColourAt(y);
                            f.Write(new byte[] { c.R, c.G, c.B, 130 }, 0, 4);
                        }
                }
            }
            else if (name == "photo16.tif")
            {
                using (Tiff t = Tiff.Open(file, "w"))
                {
                    t.SetField(TiffTag.IMAGEWIDTH, W);
                    t.SetField(TiffTag.IMAGELENGTH, H);
                    t.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                    t.SetField(TiffTag.BITSPERSAMPLE, 16);
                    t.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    t.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    t.SetField(TiffTag.ROWSPERSTRIP, H);
                    for (int y = 0; y < H; y++)
                    {
                        Color c = ColourAt(y);
                        byte[] row = new byte[W * 6];
                        for (int i = 0; i < row.Length; i += 2)
                            row[i] = row[i + 1] = new[] { c.R, c.G, c.B }[i / 2 % 3];
                        t.WriteScanline(row, y);
                    }
                }
            }
            else
                using (Bitmap bmp = Render(W, H, (x, y) => ColourAt(y)))
                {
                    if (name == "photo.jpg")
                        SaveJpeg(bmp, file, null);
                    else
                        bmp.Save(file, name == "photo.bmp" ? ImageFormat.Bmp : ImageFormat.Tiff);
                }
            return file;
        }

        private static Color ColourAt(int y)
        {
            return y < H / 2 ? Top : Bottom;
        }

        /// <summary>The scene seen at 2^stops times the exposure of 1/50 s (f/8, ISO 200), gamma 2.2, as a JPEG with EXIF.</summary>
        public string Exposure(string name, int w, int h, int stops)
        {
            double k = Math.Pow(2, stops);
            string file = PathOf(name);
            using (Bitmap bmp = Render(w, h, (x, y) =>
            {
                int v = (int)Math.Round(255 * Math.Pow(Math.Min(1, Bands[x * 3 / w] * k), 1 / 2.2));
                return Color.FromArgb(v, v, v);
            }))
                SaveJpeg(bmp, file, Exif(stops >= 0 ? 1 << stops : 1, stops >= 0 ? 50 : 50 << -stops, "Test Camera"));
            return file;
        }

        /// <summary>The three-band scene as a flat Radiance file: grey radiance Bands[i] in band i.</summary>
        public string HdrScene(string name, int w, int h)
        {
            string file = PathOf(name);
            using (FileStream f = File.Create(file))
            {
                byte[] header = Encoding.ASCII.GetBytes("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y " + h + " +X " + w + "\n");
                f.Write(header, 0, header.Length);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        double v = Bands[x * 3 / w];
                        int e = (int)Math.Floor(Math.Log(v, 2)) + 1;
                        byte m = (byte)(v * Math.Pow(2, 8 - e));
                        f.Write(new byte[] { m, m, m, (byte)(e + 128) }, 0, 4);
                    }
            }
            return file;
        }

        /// <summary>Mean green level (8-bit units) of the middle third of each band of a picture of the scene.</summary>
        public static double[] BandMeans(PhotoImage photo)
        {
            int w = photo.Width;
            return Enumerable.Range(0, 3).Select(i => Enumerable.Range(0, photo.Height)
                .SelectMany(y => Enumerable.Range(i * w / 3 + w / 9, w / 9).Select(x => Pixel(photo, x, y)[1])).Average()).ToArray();
        }

        /// <summary>Share of pixels whose green differs from the one below by more than 12 levels: 0 on a picture of the
        /// scene (its columns are even), high where a pattern is drawn over it.</summary>
        public static double Roughness(PhotoImage photo)
        {
            int w = photo.Width, h = photo.Height;
            return Enumerable.Range(0, w * (h - 1)).Count(i => Math.Abs(Pixel(photo, i % w, i / w + 1)[1] - Pixel(photo, i % w, i / w)[1]) > 12)
                / (double)(w * (h - 1));
        }

        /// <summary>Pixel (x, y) as R, G, B in 8-bit units: BGR rows of RowStride samples (8 or 16 bits), or row-planar RGBE times 64.</summary>
        public static double[] Pixel(PhotoImage photo, int x, int y)
        {
            byte[] b = photo.ImageBuffer;
            if (photo.IsHdr)
            {
                int w = photo.Width, p = 4 * w * y + x;
                double scale = 64 * Math.Pow(2, b[p + 3 * w] - 136);
                return new double[] { b[p] * scale, b[p + w] * scale, b[p + 2 * w] * scale };
            }
            if (photo.BitsPerSample == 16)
            {
                int p = y * photo.BytesPerRow + x * 6;
                return new double[] { BitConverter.ToUInt16(b, p + 4) / 257.0, BitConverter.ToUInt16(b, p + 2) / 257.0, BitConverter.ToUInt16(b, p) / 257.0 };
            }
            int q = y * photo.RowStride + x * 3;
            return new double[] { b[q + 2], b[q + 1], b[q] };
        }

        private static Bitmap Render(int w, int h, Func<int, int, Color> colour)
        {
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    bmp.SetPixel(x, y, colour(x, y));
            return bmp;
        }

        /// <summary>JPEG at quality 95; an EXIF APP1 segment, when given, goes right after SOI.</summary>
        private static void SaveJpeg(Bitmap bmp, string file, byte[] exif)
        {
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            EncoderParameters quality = new EncoderParameters(1);
            quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
            MemoryStream jpeg = new MemoryStream();
            bmp.Save(jpeg, codec, quality);
            byte[] d = jpeg.ToArray();
            using (FileStream f = File.Create(file))
            {
                f.Write(d, 0, 2);
                if (exif != null)
                {
                    int len = exif.Length + 8;
                    f.Write(new byte[] { 0xFF, 0xE1, (byte)(len >> 8), (byte)len, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 }, 0, 10);
                    f.Write(exif, 0, exif.Length);
                }
                f.Write(d, 2, d.Length - 2);
            }
        }

        /// <summary>A little-endian TIFF block: IFD0 with Model and the EXIF IFD pointer; the EXIF IFD with ExposureTime,
        /// FNumber 8, ISOSpeedRatings 200 and DateTimeOriginal.</summary>
        private static byte[] Exif(int expNum, int expDen, string model)
        {
            byte[] modelBytes = Encoding.ASCII.GetBytes(model + "\0"), date = Encoding.ASCII.GetBytes("2024:05:01 12:30:00\0");
            const int exifIfd = 8 + 2 + 2 * 12 + 4, data = exifIfd + 2 + 4 * 12 + 4;
            MemoryStream m = new MemoryStream();
            BinaryWriter b = new BinaryWriter(m);
            Action<int, int, int, int> entry = (tag, type, count, value) =>
            {
                b.Write((ushort)tag);
                b.Write((ushort)type);
                b.Write(count);
                b.Write(value);
            };
            b.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 });
            b.Write((ushort)2);
            entry(0x0110, 2, modelBytes.Length, data);
            entry(0x8769, 4, 1, exifIfd);
            b.Write(0);
            b.Write((ushort)4);
            entry(0x829A, 5, 1, data + modelBytes.Length + date.Length);
            entry(0x829D, 5, 1, data + modelBytes.Length + date.Length + 8);
            entry(0x8827, 3, 1, 200);
            entry(0x9003, 2, date.Length, data + modelBytes.Length);
            b.Write(0);
            b.Write(modelBytes);
            b.Write(date);
            foreach (int v in new[] { expNum, expDen, 8, 1 })
                b.Write(v);
            return m.ToArray();
        }
    }
}
