using System;
using System.Drawing;
using System.Windows.Forms;

using GarroLio;
using ZaltaNix;

namespace Quarevel
{
    /// <summary>
    /// The main window: a skinned KForm holding the image view, the command buttons and the settings column.
    /// </summary>
    public class MainForm : KForm
    {
        public MainForm()
        {
            Text = "Quarevel HDR";
            Size = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
