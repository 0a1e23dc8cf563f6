/*
 * Tests HDR generation from a bracket of three JPEG exposures of the three-band scene, run through
 * the main window's generator, and the saving of the result in each HDR format. xUnit builds a new
 * instance for each test, so every test gets its own TestImages folder, which Dispose deletes.
 * Generate opens the files in a fresh MainForm and runs the generator synchronously before reading
 * OutputPhoto. Further tests cover a few helpers: buffer length, parsing of mixed exposure values,
 * and histograms read from one slot of a shared buffer.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using AldeFen;
using AldeFen.Processing;
using GarroLio;
using GarroLio.Exceptions;
using Xunit;

namespace Quarevel.Tests
{
    /// <summary>Generating an HDR image from a bracketed set as the main window does, and saving HDR images.</summary>
    public class HdrTests : IDisposable
    {
        /// <summary>
        /// W is a multiple of 3, so each scene band is 15 columns wide.
        /// </summary>
        private const int W = 45, H = 30;
        private readonly TestImages data = new TestImages();

        public void Dispose()
        {
            data.Dispose();
        }

        /// <summary>
        /// Opens the files as the window's file list, then builds the generator from that list and
        /// runs it to completion before returning its output.
        /// </summary>
        private PhotoImage Generate(params string[] files)
        {
            using (MainForm form = new MainForm())
            {
                form.OpenFiles(files);
                HdrGenerator generator = form.CreateHdrGenerator();
                generator.ExecuteProcess();
                return generator.OutputPhoto;
            }
        }

        /// <summary>
        /// Builds frames at 0, -2 and +2 stops; only the +2 frame takes lastWidth, so a test can
        /// make one frame a different width from the other two.
        /// </summary>
        private string[] Bracket(int lastWidth)
        {
            return new[] { data.Exposure("0.jpg", W, H, 0), data.Exposure("-2.jpg", W, H, -2), data.Exposure("+2.jpg", lastWidth, H, 2) };
        }

        [Fact]
        public void GeneratesHdrWhoseRadianceOrdersLikeTheScene()
        {
            PhotoImage hdr = Generate(Bracket(W));

            Assert.True(hdr.IsHdr);
            Assert.Equal(32, hdr.BitsPerSample);
            Assert.Equal(new System.Drawing.Size(W, H), hdr.Size);
            // Mean radiance inside each band, against the scene's: same order, and ratios within 25 %.
            double[] band = Enumerable.Range(0, 3).Select(i =>
                Enumerable.Range(i * W / 3 + 3, W / 3 - 6).Average(x => TestImages.Pixel(hdr, x, H / 2)[1])).ToArray();
            // Each band mean covers 9 columns of row 15 and keeps 3 columns away from each band
            // edge (band 1 uses columns 18 to 26). band[0] > 0 also keeps the ratio division below
            // defined.
            Assert.True(band[0] > 0 && band[0] < band[1] && band[1] < band[2]);
            // The scene ratio of band 1 to band 0 is 0.1 / 0.02 = 5, so the measured ratio must
            // lie between 4 and 6.25.
            for (int i = 1; i < 3; i++)
                Assert.InRange(band[i] / band[0] / (TestImages.Bands[i] / TestImages.Bands[0]), 0.8, 1.25);
        }

        [Fact]
        public void PhotosOfDifferentSizesAreRefused()
        {
            // The +2 frame is 53 pixels wide against 45 for the others, so generation must throw
            // with the dimension error text.
            QuarevelException ex = Assert.Throws<QuarevelException>(() => Generate(Bracket(W + 8)));
            Assert.Contains(LocalText.TextMsgErrDim, ex.Message);
        }

        [Fact]
        public void BufferOfIntsIsAsLongAsItsBytes()
        {
            // FullLength is in bytes: 1000 ints at 4 bytes each give 4000.
            PBuffer buffer = MemoryManager.AllocMem(typeof(int), 1000);
            Assert.Equal(4000, buffer.FullLength);
            MemoryManager.FreeMem(buffer);
        }

        [Fact]
        public void NegativeMixedExposureValueTakesItsSignForTheFraction()
        {
            // The sign applies to the whole mixed value: "-1 2/3" is -(1 + 2/3) = -1.667, not -1 +
            // 2/3.
            Assert.Equal(-5f / 3, Quarevel.Utils.MiscUtils.DetermineValueEV("-1 2/3"), 3);
        }

        [Fact]
        public void HistogramOfAnImageInTheSharedBufferIsOfItsOwnSlot()
        {
            PhotoImage own = new PhotoImage(data.HdrScene("scene.hdr", W, H), false);
            own.LoadBuffer();
            int slot = own.GetImageBufferSize(true);
            // The block holds two slots of the size own needs; own's pixels go into the second
            // slot.
            IntPtr block = Marshal.AllocHGlobal(2 * slot);
            try
            {
                // Slot 0 black, slot 1 the scene.
                Marshal.Copy(new byte[2 * slot], 0, block, 2 * slot);
                Marshal.Copy(own.ImageBuffer, 0, block + slot, own.ImageBuffer.Length);
                PhotoImage shared = new PhotoImage(own.FileName, false);
                shared.GlobalImageBuffer = new PBuffer(block, 2 * slot);
                shared.GlobalIndex = 1;
                shared.SetHdrPixelDimensions();
                // If the histogram were taken from slot 0, it would be that of an all-black image
                // and would not match own's.
                shared.SetHdrHistogram();

                Assert.Equal(own.Histogram, shared.Histogram);
            }
            finally
            {
                // The block is released in finally, so a failed assertion does not leave it
                // allocated.
                Marshal.FreeHGlobal(block);
            }
        }

        [Theory]
        // Filter indexes of QuarevelConstants.FileFilterSaveHdr.
        [InlineData("result.hdr", 1)]
        [InlineData("result.exr", 2)]
        [InlineData("result.tif", 4)]
        public void SavesAndReopensEachHdrFormat(string name, int filterIndex)
        {
            PhotoImage hdr = Generate(Bracket(W));

            // filterIndex selects the output format; SavePhoto returns true when the file was
            // written.
            Assert.True(MainForm.SavePhoto(hdr, data.PathOf(name), filterIndex));
            PhotoImage saved = new PhotoImage(data.PathOf(name), false);
            saved.LoadBuffer();

            Assert.True(saved.IsHdr);
            Assert.Equal(hdr.Size, saved.Size);
            // Each channel may differ from the generated one by 1/64 of that pixel's largest
            // channel. For example, a pixel of (32, 16, 8) allows 0.5 either way.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    double[] a = TestImages.Pixel(hdr, x, y), b = TestImages.Pixel(saved, x, y);
                    for (int c = 0; c < 3; c++)
                        Assert.InRange(b[c], a[c] - a.Max() / 64, a[c] + a.Max() / 64);
                }
        }
    }
}
