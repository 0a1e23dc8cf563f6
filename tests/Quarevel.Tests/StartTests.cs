using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GarroLio;
using Quarevel;
using Xunit;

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
                Application.DoEvents();
                Assert.True(form.Visible);
                Assert.Equal("Quarevel HDR", form.Text);
                form.Close();
                Application.DoEvents();
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void ClickingAndDraggingTheEmptyViewDoesNothing()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Control view = form.Controls.Find("imageView", true).Single();
                foreach (string handler in new[] { "OnMouseDown", "OnMouseMove", "OnMouseUp" })
                    typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 40, 30, 0) });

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
                typeof(Control).GetMethod("RecreateHandle", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(titleBar, null);
                Assert.Equal(children, titleBar.Controls.Count);
            }

            ZaltaNix.ProgressControl progress = new ZaltaNix.ProgressControl();
            int height = progress.Height;
            progress.ShowBar = true;
            Assert.Equal(height, progress.Height);

            // Widened only: the strip of thumbnails tells it was scaled.
            ZaltaNix.ScaleAwarePanel strip = new ZaltaNix.ScaleAwarePanel();
            float scaled = 0;
            strip.ControlScaled += (sender, e) => scaled = e.ScaleX;
            strip.Width *= 2;
            Assert.Equal(2f, scaled);
        }

        [Fact]
        public void TemporaryFilesAreRememberedAndCleaned()
        {
            string temp = System.IO.Path.GetTempFileName();
            RegistryAccess.TemporaryFiles = new string[] { temp };
            Assert.Equal(new string[] { temp }, RegistryAccess.TemporaryFiles);

            Quarevel.Utils.FileUtils.CleanTempFiles();

            Assert.False(System.IO.File.Exists(temp));
            Assert.Null(RegistryAccess.TemporaryFiles);
        }
    }
}
