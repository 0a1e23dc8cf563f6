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
