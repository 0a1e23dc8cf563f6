using System;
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
