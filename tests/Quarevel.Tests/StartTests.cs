/*
 * Tests the main window and custom controls. Covered are: showing and closing, mouse input on an
 * empty view, layout that survives a handle rebuild or property change, push-button selection, the
 * height of the panel switcher, and the list of temporary files. Protected handlers and private
 * fields are reached by reflection, since the tests drive controls directly rather than through
 * user input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GarroLio;
using Quarevel;
using Xunit;
using ZaltaNix;

namespace Quarevel.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowOpensAndCloses()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                // DoEvents processes pending window messages, so showing and closing take effect
                // before the asserts.
                Application.DoEvents();
                Assert.True(form.Visible);
                Assert.Equal("Quarevel HDR", form.Text);
                form.Close();
                Application.DoEvents();
                // Closing a form shown without a modal dialog disposes it.
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void ClickingAndDraggingTheEmptyViewDoesNothing()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Searches all nested controls by name; Single requires exactly one match.
                Control view = form.Controls.Find("imageView", true).Single();
                // The mouse handlers are protected on Control, so they are invoked by reflection
                // with a left-button event at (40, 30).
                foreach (string handler in new[] { "OnMouseDown", "OnMouseMove", "OnMouseUp" })
                    typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 40, 30, 0) });

                // No photo was opened, so the view's mouse handling must not produce a shown
                // photo.
                Assert.Null(form.ShownPhoto);
            }
        }

        [Fact]
        public void ControlsKeepTheirLayoutWhenSetAgainOrRebuilt()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Control titleBar = form.Controls.OfType<ZaltaNix.TitleBar>().Single();
                int children = titleBar.Controls.Count;
                // RecreateHandle destroys and rebuilds the window handle; children added during
                // handle creation would show up as a larger count.
                typeof(Control).GetMethod("RecreateHandle", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(titleBar, null);
                Assert.Equal(children, titleBar.Controls.Count);
            }

            ZaltaNix.ProgressControl progress = new ZaltaNix.ProgressControl();
            int height = progress.Height;
            // Turning the bar on must not change the control's height.
            progress.ShowBar = true;
            Assert.Equal(height, progress.Height);

            // Widened only: the strip of thumbnails tells it was scaled.
            ZaltaNix.ScaleAwarePanel strip = new ZaltaNix.ScaleAwarePanel();
            float scaled = 0;
            strip.ControlScaled += (sender, e) => scaled = e.ScaleX;
            // Doubling the width reports a horizontal scale of 2.
            strip.Width *= 2;
            Assert.Equal(2f, scaled);
        }

        [Fact]
        public void PushButtonSetUnpushedStaysUnpushedAndLeavesTheOtherPushed()
        {
            using (Panel bar = new Panel())
            {
                KButton first = new KButton(), second = new KButton();
                first.IsPushButton = second.IsPushButton = true;
                bar.Controls.Add(first);
                bar.Controls.Add(second);
                int pushed = 0;
                second.ButtonPushed += delegate { pushed++; };

                first.IsSelectePushButton = true;
                // Setting the second button to unpushed must neither unselect the first nor raise
                // the second's ButtonPushed.
                second.IsSelectePushButton = false;

                Assert.True(first.IsSelectePushButton);
                Assert.False(second.IsSelectePushButton);
                Assert.Equal(0, pushed);
            }
        }

        [Fact]
        public void PanelSwitcherIsAsTallAsItsButtons()
        {
            using (PanelSwitcher switcher = new PanelSwitcher(false))
            {
                switcher.ButtonList = new List<string> { "Tone mapping", "Fusion" };
                // txtRect is private, so it is read by reflection after ButtonList has laid out
                // the labels.
                Rectangle[] labels = (Rectangle[])typeof(PanelSwitcher).GetField("txtRect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(switcher);

                // Each button is its label with 8 pixels above and below.
                Assert.Equal(labels.Sum(label => label.Height + 16), switcher.Height);
            }
        }

        [Fact]
        public void TemporaryFilesAreRememberedAndCleaned()
        {
            string temp = System.IO.Path.GetTempFileName();
            RegistryAccess.TemporaryFiles = new string[] { temp };
            Assert.Equal(new string[] { temp }, RegistryAccess.TemporaryFiles);

            // The cleanup deletes each remembered file and then clears the stored list to null.
            Quarevel.Utils.FileUtils.CleanTempFiles();

            Assert.False(System.IO.File.Exists(temp));
            Assert.Null(RegistryAccess.TemporaryFiles);
        }
    }
}
