/*
 * Tests of exposure fusion through MainForm. Each test opens a bracketed set, takes a type's
 * preview with default settings, and checks brightness, slider effects, the Two images choice of
 * photos, and the noise mark on full-size results. Skinned controls are exercised by calling their
 * protected handlers through reflection and painting into bitmaps. Every test gets a fresh
 * TestImages and MainForm, which Dispose releases. The MainWindow collection keeps these tests
 * from running in parallel with others in it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using GarroLio;
using Xunit;
using ZaltaNix;

namespace Quarevel.Tests
{
    /// <summary>Exposure fusion of a bracketed set as the main window does, and the unregistered mark.</summary>
    [Collection("MainWindow")]
    public class FusionTests : IDisposable
    {
        private const int W = 48, H = 32;
        private readonly TestImages data = new TestImages();
        private readonly MainForm form = new MainForm();

        public void Dispose()
        {
            form.Dispose();
            data.Dispose();
        }

        /// <summary>The scene at these exposures (stops), opened as a set.</summary>
        private string[] Open(params int[] stops)
        {
            // Each file is named after its stop, for example "-2.jpg", so one folder holds the
            // whole set.
            string[] files = stops.Select(s => data.Exposure(s + ".jpg", W, H, s)).ToArray();
            form.OpenFiles(files);
            return files;
        }

        /// <summary>The preview of a type with its default settings (not the last used ones).</summary>
        private PhotoImage Preview(EBlendingType type)
        {
            form.ShowMethod((int)type);
            // Defaults are set before RunPreview, so settings left from an earlier preview do not
            // change the result.
            form.CurrentSettings.SetDefault();
            form.RunPreview();
            return form.ShownPhoto;
        }

        private static double Mean(PhotoImage photo)
        {
            // One brightness figure per photo: the average of its band means.
            return TestImages.BandMeans(photo).Average();
        }

        [Theory]
        [InlineData(EBlendingType.HdrStackAdjust)]
        [InlineData(EBlendingType.HdrStackIntensive)]
        [InlineData(EBlendingType.HdrStack)]
        [InlineData(EBlendingType.Average)]
        [InlineData(EBlendingType.HdrStack2Images)]
        public void BlendsThePhotosIntoAPictureBetweenTheDarkestAndBrightest(EBlendingType type)
        {
            string[] files = Open(-2, 0, 2);
            double[] inputs = files.Select(f => Mean(new PhotoImage(f))).ToArray();

            PhotoImage preview = Preview(type);

            Assert.Equal(8, preview.BitsPerSample);
            // Not the photo shown on opening the set.
            Assert.NotEqual(new PhotoImage(files[1]).ImageBuffer, preview.ImageBuffer);
            // The blend must sit at least 5 above the darkest input's mean and 5 below the
            // brightest's.
            Assert.InRange(Mean(preview), inputs.Min() + 5, inputs.Max() - 5);
        }

        [Theory]
        [InlineData("sldMidtone", 1)]
        [InlineData("sldShadows", 1)]
        [InlineData("sldBlackClip", -1)]
        public void AdjustSliderMovesThePreviewAsItsLabelSays(string name, int direction)
        {
            Open(-2, 0, 2);
            form.Show();
            Preview(EBlendingType.HdrStackAdjust);
            KSlider slider = (KSlider)form.MethodPanel.Controls.Find(name, true).Single();

            // The slider goes from one end to the other. The preview is measured after each move,
            // relying on SetValue to redraw ShownPhoto.
            slider.SetValue(slider.MinValue);
            double low = Mean(form.ShownPhoto);
            slider.SetValue(slider.MaxValue);
            double high = Mean(form.ShownPhoto);

            // The direction gives the expected sign. A black clip of -1 means raising it must
            // darken the preview by more than 3.
            Assert.True(direction * (high - low) > 3, low + " -> " + high);
        }

        /// <summary>The Two images preview of a set, with its third photo chosen as the second one when asked.</summary>
        private byte[] TwoImages(int[] stops, bool chooseThird)
        {
            string[] files = Open(stops);
            Preview(EBlendingType.HdrStack2Images);
            ImageListBox[] lists = Descendants(form.MethodPanel).OfType<ImageListBox>().ToArray();
            // The lists show the first and second photos chosen; the second list leaves out the first photo.
            Assert.Equal(files.Take(2), lists.Select(l => l.SelectedImage.FileName));
            if (chooseThird)
                lists[1].SelectedImageIndex = 1;
            // The buffer is read after the choice, so it holds the blend of the photos then
            // chosen.
            return form.ShownPhoto.ImageBuffer;
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            // Depth-first: each child comes first, then its own descendants.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        [Fact]
        public void TwoImagesBlendsExactlyTheChosenPhotos()
        {
            byte[] firstAndThird = TwoImages(new[] { -2, 0, 2 }, true);

            // Another second photo leaves the blend of the first and third as it is; the default choice differs.
            Assert.Equal(firstAndThird, TwoImages(new[] { -2, 1, 2 }, true));
            Assert.NotEqual(firstAndThird, TwoImages(new[] { -2, 0, 2 }, false));
        }

        [Fact]
        public void TwoImagesListsStartOnTwoDifferentPhotos()
        {
            PhotoImage[] photos = new[] { -2, 0, 2 }.Select(s => new PhotoImage(data.Exposure(s + ".jpg", W, H, s))).ToArray();
            // The control is built straight from the photos, with no MainForm, to check its
            // starting choices alone.
            ImageListBox[] lists = Descendants(new ZaltaNix.Blending.TwoImagesControl(photos)).OfType<ImageListBox>().ToArray();

            Assert.Equal(new[] { photos[0], photos[1] }, lists.Select(l => l.SelectedImage));
            // A list built with the photos offers them.
            Assert.Equal(photos[2], new ImageListBox(photos) { SelectedImage = photos[2] }.SelectedImage);
        }

        private static void Call(Control control, string method, EventArgs e)
        {
            // Looks up a non-public instance method whose single parameter has exactly e's runtime
            // type, and calls it with e.
            control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        private static Bitmap Paint(Control control)
        {
            // The caller owns the returned bitmap and must dispose it.
            Bitmap shot = new Bitmap(control.Width, control.Height);
            using (Graphics g = Graphics.FromImage(shot))
                Call(control, "OnPaint", new PaintEventArgs(g, control.ClientRectangle));
            return shot;
        }

        [Fact]
        public void FusionTypeListDrawsTheChosenRowInTheSunkenSkin()
        {
            KComboBox types = (KComboBox)form.Controls.Find("cbxFusionType", true).Single();
            // The second row of the drop-down list (index 1), one item height down, drawn as
            // selected and focused.
            Rectangle row = new Rectangle(0, types.ItemHeight, types.DropDownWidth, types.ItemHeight);
            using (Bitmap list = new Bitmap(types.DropDownWidth, 5 * types.ItemHeight))
            using (Graphics g = Graphics.FromImage(list))
            {
                Call(types, "OnDrawItem", new DrawItemEventArgs(g, types.Font, row, 1, DrawItemState.Selected | DrawItemState.Focus));
                // Right of the text, the row shows the sunken skin's fill.
                Assert.Equal(ControlImages.GetImage("ComboBox", true, 2).GetPixel(8, 8), list.GetPixel(row.Right - 10, row.Y + row.Height / 2));
            }
        }

        [Fact]
        public void SliderWiderThanTwoHundredStepsAtItsRightArrowAndKeepsOneEditBox()
        {
            KSlider slider = new KSlider();
            slider.Width = 268;
            for (int i = 0; i < 3; i++)
                Paint(slider).Dispose();
            // The click is 4 pixels from the right edge of the 268-wide slider, on its right
            // arrow.
            MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, slider.Width - 4, 6, 0);
            Call(slider, "OnMouseDown", click);
            Call(slider, "OnMouseUp", click);

            Assert.Equal(0.41, slider.CurrentValue, 3);
            // The repeated paints and the click must leave one child control, the edit box.
            Assert.Single(slider.Controls);
        }

        [Fact]
        public void SliderControlDragsStepsAndShadesWithinItsRange()
        {
            SliderControl slider = new SliderControl();
            slider.Width = 300;
            slider.MinValue = 50;
            slider.MaxValue = 150;
            slider.SmallValue = 1;
            // 75 is a quarter of the 50 to 150 range.
            slider.CurrentValue = 75;
            slider.InitSlider();
            // The cursor is drawn from x 69 (a quarter of the 282-pixel trail); it is dragged to the middle.
            Call(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 75, 10, 0));
            Call(slider, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 1, 158, 10, 0));
            Call(slider, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 158, 10, 0));
            Assert.Equal(100, slider.CurrentValue, 3);

            // At half the range the cursor (grey 112 at its corner, now at x 140) is lightened by 50.
            using (Bitmap shot = Paint(slider))
                Assert.InRange(shot.GetPixel(140, slider.Height - 12).R, 159, 165);

            MouseEventArgs rightArrow = new MouseEventArgs(MouseButtons.Left, 1, 295, 5, 0);
            Call(slider, "OnMouseDown", rightArrow);
            Call(slider, "OnMouseUp", rightArrow);
            // The right arrow adds one SmallValue step: 100 becomes 101.
            Assert.Equal(101, slider.CurrentValue, 3);
        }

        [Theory]
        [InlineData(EBlendingType.HdrStackAdjust, true)]
        [InlineData(EBlendingType.HdrStackIntensive, true)]
        [InlineData(EBlendingType.HdrStack, true)]
        [InlineData(EBlendingType.Average, false)]
        [InlineData(EBlendingType.HdrStack2Images, false)]
        public void FullSizeResultIsMarkedForTheStackTypesOnly(EBlendingType type, bool marked)
        {
            string[] files = Open(-2, 0, 2);
            // The preview is measured first. It must stay smooth for every type.
            double preview = TestImages.Roughness(Preview(type));
            // The full-size run uses a Blender built by the form from the same files, so its type
            // and settings match the preview.
            Blender blender = form.CreateBlender(files.Select(f => new PhotoImage(f, false)).ToArray());
            blender.ExecuteProcess();
            PhotoImage result = blender.OutputPhoto;

            Assert.Equal(16, result.BitsPerSample);
            Assert.InRange(preview, 0, 0.01);
            if (marked)
                Assert.InRange(TestImages.Roughness(result), 0.05, 1);
            else
                Assert.InRange(TestImages.Roughness(result), 0, 0.01);
        }
    }
}
