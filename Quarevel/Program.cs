using System;
using System.Windows.Forms;

using Quarevel.Utils;

namespace Quarevel
{
    static class Program
    {
        /// <summary>
        /// Removes the temporary files a previous run left, then runs the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            FileUtils.CleanTempFiles();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
