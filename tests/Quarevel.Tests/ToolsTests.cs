using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Batch;
using GarroLio;
using GarroLio.Exceptions;
using Xunit;

namespace Quarevel.Tests
{
    /// <summary>Mirror-ball unwrap, watermark removal, RAW photos and the thumbnails of the open set.</summary>
    public class ToolsTests : IDisposable
    {
        private const int Side = 40, RawW = 32, RawH = 24;
        private readonly TestImages data = new TestImages();

        public void Dispose()
        {
            data.Dispose();
        }

        /// <summary>A Side x Side mirror ball (flat RGBE): dim, with a bright spot at the ball's centre.</summary>
        private string MirrorBall()
        {
            string file = data.PathOf("ball.hdr");
            using (FileStream f = File.Create(file))
            {
                byte[] header = Encoding.ASCII.GetBytes("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y " + Side + " +X " + Side + "\n");
                f.Write(header, 0, header.Length);
                for (int y = 0; y < Side; y++)
                    for (int x = 0; x < Side; x++)
                    {
                        byte v = (byte)(Math.Abs(x - Side / 2 + 0.5) < 4 && Math.Abs(y - Side / 2 + 0.5) < 4 ? 250 : 10);
                        f.Write(new byte[] { v, v, v, 130 }, 0, 4);
                    }
            }
            return file;
        }

        /// <summary>An uncompressed DNG of RawW x RawH, a 16-bit RG/GB mosaic: the top half at 40000, the bottom at 4000;
        /// 1/50 s, f/8, ISO 100, and the given TIFF orientation.</summary>
        private string Dng(string name, int orientation)
        {
            const int n = 20, extra = 8 + 2 + n * 12 + 4;
            int[] entries = { 254, 4, 1, 0, 256, 4, 1, RawW, 257, 4, 1, RawH, 258, 3, 1, 16, 259, 3, 1, 1, 262, 3, 1, 32803,
                271, 2, 5, extra, 272, 2, 7, extra + 5, 273, 4, 1, extra + 28, 274, 3, 1, orientation, 277, 3, 1, 1,
                278, 4, 1, RawH, 279, 4, 1, RawW * RawH * 2, 284, 3, 1, 1, 33421, 3, 2, 0x20002, 33422, 1, 4, 0x2010100,
                33434, 5, 1, extra + 12, 33437, 5, 1, extra + 20, 34855, 3, 1, 100, 50706, 1, 4, 0x401 };
            string file = data.PathOf(name);
            using (BinaryWriter b = new BinaryWriter(File.Create(file)))
            {
                b.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 });
                b.Write((ushort)n);
                for (int i = 0; i < entries.Length; i += 4)
                {
                    b.Write((ushort)entries[i]);
                    b.Write((ushort)entries[i + 1]);
                    b.Write(entries[i + 2]);
                    b.Write(entries[i + 3]);
                }
                b.Write(0);
                b.Write(Encoding.ASCII.GetBytes("Test\0Camera\0"));
                foreach (int v in new[] { 1, 50, 8, 1 })
                    b.Write(v);
                for (int y = 0; y < RawH; y++)
                    for (int x = 0; x < RawW; x++)
                        b.Write((ushort)(y < RawH / 2 ? 40000 : 4000));
            }
            return file;
        }

        [Fact]
        public void UnwrapsTheMirrorBallIntoATwiceAsWidePanoramaCentredOnTheBall()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                form.OpenFiles(new[] { MirrorBall() });
                form.UnwrapMirrorBall();
                for (DateTime limit = DateTime.Now.AddSeconds(30); form.ShownPhoto.Width != 2 * Side && DateTime.Now < limit; Thread.Sleep(10))
                    Application.DoEvents();

                PhotoImage panorama = form.HdrImage;
                Assert.Equal(new Size(2 * Side, Side), panorama.Size);
                Assert.Equal(2 * Side * Side * 4, panorama.ImageBuffer.Length);
                Assert.InRange(TestImages.Pixel(panorama, Side, Side / 2)[1], 200, 260);
                foreach (int u in new[] { 0, Side / 2, 3 * Side / 2, 2 * Side - 1 })
                    Assert.InRange(TestImages.Pixel(panorama, u, Side / 2)[1], 0, 20);

                string saved = data.PathOf("panorama.hdr");
                Assert.True(MainForm.SavePhoto(panorama, saved, 1));
                Assert.Equal(new Size(2 * Side, Side), new PhotoImage(saved, false).Size);
            }
        }

        [Fact]
        public void WatermarkRemovalIsRefusedAndTheCopyStillCarriesTheMark()
        {
            ToneMapper toneMapper = new ToneMapper(EToneMappingMethod.DetailsEnhancer);
            toneMapper.InputPhoto = new PhotoImage(data.HdrScene("scene.hdr", 48, 32));
            toneMapper.CurrentSettings.SetDefault();
            toneMapper.ExecuteProcess();
            string marked = data.PathOf("marked.tif");
            Assert.True(MainForm.SavePhoto(toneMapper.OutputPhoto, marked, 2));
            Converter converter = new Converter();
            converter.ConversionType = EConvertType.ET_WATERMARK;
            converter.InputImages = new[] { marked };
            converter.OutputPath = data.PathOf("out");
            Directory.CreateDirectory(converter.OutputPath);

            converter.StartBatchProcess();

            PhotoImage input = new PhotoImage(marked), copy = new PhotoImage(Directory.GetFiles(converter.OutputPath).Single());
            Assert.InRange(TestImages.Roughness(input), 0.05, 1);
            Assert.Equal(input.ImageBuffer, copy.ImageBuffer);
        }

        [Fact]
        public void RawPhotoOpensWithItsSizeAndConverts()
        {
            PhotoImage raw = new PhotoImage(Dng("photo.dng", 1), false);
            Assert.True(raw.IsRaw);
            Assert.Equal(new Size(RawW, RawH), raw.Size);
            Assert.Equal(1 / 50.0, raw.Info.ExifInfo.Exposure, 6);

            raw.LoadBuffer();
            Assert.Equal(new Size(RawW, RawH), raw.Size);
            Assert.Equal(16, raw.BitsPerSample);
            Assert.True(TestImages.Pixel(raw, RawW / 2, 2)[1] > 4 * TestImages.Pixel(raw, RawW / 2, RawH - 3)[1]);

            // Held upright (orientation 6): the code turns the pixels by the flip code, the sensor's top to the right.
            PhotoImage turned = new PhotoImage(Dng("turned.dng", 6), false);
            turned.LoadBuffer();
            Assert.Equal(new Size(RawH, RawW), turned.Size);
            Assert.True(TestImages.Pixel(turned, RawH - 3, RawW / 2)[1] > 4 * TestImages.Pixel(turned, 2, RawW / 2)[1]);
        }

        [Fact]
        public void RawLoadedAsEightBitsIsReducedInItsOwnBuffer()
        {
            PhotoImage raw = new PhotoImage(Dng("photo.dng", 1), false);
            raw.Load16As8 = true;
            raw.LoadBuffer();

            Assert.Equal(8, raw.BitsPerSample);
            Assert.True(TestImages.Pixel(raw, RawW / 2, 2)[1] > 4 * TestImages.Pixel(raw, RawW / 2, RawH - 3)[1]);
        }

        [Fact]
        public void EachPhotoOfTheSetGetsAThumbnailThatShowsIt()
        {
            string[] files = { data.Exposure("a.jpg", 60, 40, 0), data.Make("photo16.tif"), Dng("b.dng", 1) };
            using (MainForm form = new MainForm())
            {
                form.OpenFiles(files);

                Control strip = form.Controls.Find("thumbnailStrip", true)[0];
                Assert.Equal(files.Length, strip.Controls.Count);
                // Each thumbnail shows its photo: its mean green is the photo's.
                for (int i = 0; i < files.Length; i++)
                {
                    PhotoImage photo = new PhotoImage(files[i]);
                    Bitmap thumbnail = (Bitmap)((PictureBox)strip.Controls[i]).Image;
                    double expected = Enumerable.Range(0, photo.Width * photo.Height).Average(p => TestImages.Pixel(photo, p % photo.Width, p / photo.Width)[1]);
                    double shown = Enumerable.Range(0, thumbnail.Width * thumbnail.Height).Average(p => thumbnail.GetPixel(p % thumbnail.Width, p / thumbnail.Width).G);
                    Assert.InRange(shown, expected - 12, expected + 12);
                }
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(strip.Controls[2], new object[] { EventArgs.Empty });
                Assert.Equal(new Size(RawW, RawH), form.ShownPhoto.Size);
            }
        }
    }
}
