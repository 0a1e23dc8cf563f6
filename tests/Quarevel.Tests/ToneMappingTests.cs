/*
 * Tests tone mapping of the three-band HDR scene as the main window runs it: previews, full-size
 * 16-bit results, a slider's effect on the preview, saving, and a mark that only the full-size
 * Details Enhancer result carries. The constructor opens scene.hdr in a new MainForm for each
 * test, and Dispose frees the form before deleting the folder. The Collection attribute places the
 * class in xUnit's "MainWindow" collection, so it does not run in parallel with other classes in
 * that collection. FullSize uses whatever method the form currently shows, so Preview must run
 * before it.
 */
using System;
using System.Linq;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Utils;
using GarroLio;
using Xunit;
using ZaltaNix;

namespace Quarevel.Tests
{
    /// <summary>Tone mapping an HDR image as the main window does, saving the result, the unregistered mark.</summary>
    [Collection("MainWindow")]
    public class ToneMappingTests : IDisposable
    {
        /// <summary>
        /// W is a multiple of 9, so BandMeans uses 16-column bands with 5-column middles (band 1
        /// uses columns 21 to 25).
        /// </summary>
        private const int W = 48, H = 32;
        private readonly TestImages data = new TestImages();
        private readonly MainForm form = new MainForm();

        public ToneMappingTests()
        {
            form.OpenFiles(new[] { data.HdrScene("scene.hdr", W, H) });
        }

        public void Dispose()
        {
            form.Dispose();
            data.Dispose();
        }

        /// <summary>Shows a method with its default settings (not the last used ones) and returns its preview.</summary>
        private PhotoImage Preview(EToneMappingMethod method)
        {
            // SetDefault comes after ShowMethod, so the preview uses default settings instead of
            // whatever the method last held.
            form.ShowMethod((int)method);
            form.CurrentSettings.SetDefault();
            form.RunPreview();
            return form.ShownPhoto;
        }

        /// <summary>The current method on the full-size image, as Process runs it.</summary>
        private PhotoImage FullSize()
        {
            // The scene is reloaded from disk so the full-size run starts from an unprocessed
            // buffer, using the method and settings the form holds.
            PhotoImage hdr = new PhotoImage(data.PathOf("scene.hdr"), false);
            hdr.LoadBuffer();
            ToneMapper toneMapper = form.CreateToneMapper(hdr);
            toneMapper.ExecuteProcess();
            return toneMapper.OutputPhoto;
        }

        private static void AssertFollowsScene(PhotoImage photo)
        {
            double[] band = TestImages.BandMeans(photo);
            // Each band must be more than 10 levels brighter than the one to its left; the message
            // lists the three means.
            Assert.True(band[0] + 10 < band[1] && band[1] + 10 < band[2], string.Join(", ", band));
        }

        [Fact]
        public void ThreaderRunsCleanAfterAFailedRun()
        {
            using (ProcessThreader threader = new ProcessThreader(1))
            {
                // Eight pixels of four bytes each, every byte 128.
                byte[] rgbe = Enumerable.Repeat((byte)128, 8 * 4).ToArray();
                // No input pixels: the worker fails.
                Assert.ThrowsAny<Exception>(() => threader.ToneMapSimple(0, 4, 2, 3, 12, 0.5f, 0f, 0f, 1f, 1f, 0, 0, 8, null,
                    PreCalculated.Instance.GetExpLut(), new byte[0], new int[256], new byte[24]));
                // The same threader must then complete a run on valid input after the earlier run
                // failed.
                threader.ToneMapSimple(0, 4, 2, 3, 12, 0.5f, 0f, 0f, 1f, 1f, 0, 0, 8, null,
                    PreCalculated.Instance.GetExpLut(), rgbe, new int[256], new byte[24]);
            }
        }

        [Theory]
        [InlineData(EToneMappingMethod.DetailsEnhancer)]
        [InlineData(EToneMappingMethod.ToneCompressor)]
        public void MakesPreviewAndSixteenBitResultThatFollowTheScene(EToneMappingMethod method)
        {
            // Preview is evaluated first within the declaration, so FullSize runs with the method
            // just shown.
            PhotoImage preview = Preview(method), result = FullSize();

            Assert.Equal(8, preview.BitsPerSample);
            Assert.Equal(16, result.BitsPerSample);
            Assert.Equal(new System.Drawing.Size(W, H), preview.Size);
            Assert.Equal(new System.Drawing.Size(W, H), result.Size);
            AssertFollowsScene(preview);
            AssertFollowsScene(result);
        }

        [Fact]
        public void MovingLuminosityUpBrightensTheDetailsEnhancerPreview()
        {
            Preview(EToneMappingMethod.DetailsEnhancer);
            KSlider luminosity = (KSlider)form.MethodPanel.Controls.Find("sldLuminosityDE", true).Single();

            // Each SetValue updates ShownPhoto, so the two averages come from previews at -10 and
            // +10.
            luminosity.SetValue(-10);
            double low = TestImages.BandMeans(form.ShownPhoto).Average();
            luminosity.SetValue(10);
            double high = TestImages.BandMeans(form.ShownPhoto).Average();

            Assert.True(high > low + 5, low + " -> " + high);
        }

        [Theory]
        // Filter indexes of QuarevelConstants.FileFilterSave16bit.
        [InlineData("result.tif", 1, 16, 1)]
        [InlineData("result.tif", 2, 8, 1)]
        [InlineData("result.jpg", 3, 8, 6)]
        public void SavesAndReopensTheSixteenBitResult(string name, int filterIndex, int bits, double tolerance)
        {
            Preview(EToneMappingMethod.ToneCompressor);
            PhotoImage result = FullSize();
            // Expected pixels are captured before saving, so later changes to result by SavePhoto
            // cannot affect them.
            double[][] expected = Enumerable.Range(0, W * H).Select(i => TestImages.Pixel(result, i % W, i / W)).ToArray();

            Assert.True(MainForm.SavePhoto(result, data.PathOf(name), filterIndex));
            PhotoImage saved = new PhotoImage(data.PathOf(name), false);
            saved.LoadBuffer();

            Assert.Equal(bits, saved.BitsPerSample);
            Assert.Equal(new System.Drawing.Size(W, H), saved.Size);
            for (int i = 0; i < W * H; i++)
            {
                double[] pixel = TestImages.Pixel(saved, i % W, i / W);
                for (int c = 0; c < 3; c++)
                    Assert.InRange(pixel[c], expected[i][c] - tolerance, expected[i][c] + tolerance);
            }
        }

        [Fact]
        public void SavingAsJpegFirstLeavesTheSixteenBitTiffSixteenBits()
        {
            Preview(EToneMappingMethod.ToneCompressor);
            PhotoImage result = FullSize();

            // Saving as JPEG first must not leave the result reduced to 8 bits for the TIFF save
            // that follows.
            Assert.True(MainForm.SavePhoto(result, data.PathOf("first.jpg"), 3));
            Assert.True(MainForm.SavePhoto(result, data.PathOf("then.tif"), 1));

            Assert.Equal(16, new PhotoImage(data.PathOf("then.tif"), false).BitsPerSample);
        }

        [Fact]
        public void BaseTonePanelLoadsAndHidesItsHistogram()
        {
            using (System.Windows.Forms.Form host = new System.Windows.Forms.Form())
            {
                ZaltaNix.ToneMapping.ToneMappingControl panel = new ZaltaNix.ToneMapping.ToneMappingControl();
                host.Controls.Add(panel);
                host.Show();
                // The panel is hidden after the host form is shown, once it has loaded.
                panel.ShowHistogram = false;

                Assert.False(panel.HistogramPanel.Visible);
            }
        }

        [Theory]
        [InlineData(EToneMappingMethod.DetailsEnhancer, true)]
        [InlineData(EToneMappingMethod.ToneCompressor, false)]
        public void OnlyTheFullSizeDetailsEnhancerResultIsMarked(EToneMappingMethod method, bool marked)
        {
            // Roughness is the share of pixels that differ from the pixel below by more than 12
            // levels. The scene alone stays at or below 1%, while a drawn mark reaches at least
            // 5%.
            double preview = TestImages.Roughness(Preview(method)), result = TestImages.Roughness(FullSize());

            Assert.InRange(preview, 0, 0.01);
            if (marked)
                Assert.InRange(result, 0.05, 1);
            else
                Assert.InRange(result, 0, 0.01);
        }
    }
}
