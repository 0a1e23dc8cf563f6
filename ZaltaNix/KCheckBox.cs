/*
 * Paints a check box whose box comes from frames of the "CheckBox" strip image, frame 3 when
 * checked and frame 0 otherwise. The base paint runs first, and then the frame is drawn over it,
 * scaled into a square. That square sits at the left when CheckAlign is MiddleLeft, and at the
 * right edge otherwise.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;

namespace ZaltaNix
{
    public class KCheckBox : CheckBox
    {
        // Images..
        private Bitmap imgOff;
        private Bitmap imgOn;
        private Bitmap imgFocus;


        public KCheckBox()
        {
            ResourceManager rm = new ResourceManager("ZaltaNix.ControlImages", GetType().Assembly);
            imgOff = ControlImages.GetImage("CheckBox", true, 0);
            imgOn = ControlImages.GetImage("CheckBox", true, 3);
            imgFocus = ControlImages.GetImage("CheckBox", true, 1);
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);

            BackColor = Color.Transparent;
            Font = new Font("Tahoma", 9, GraphicsUnit.Point);
        }
        
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Bitmap bm = Checked ? imgOn : imgOff;
            Rectangle imageRect = new Rectangle(0, 0, bm.Width, bm.Height);

            Rectangle dest = ClientRectangle;

            // The square side is the system menu check width, capped at the frame width. For
            // example, with h 13 and a client height of 20, the box spans y 3 to 16.
            int h = System.Windows.Forms.SystemInformation.MenuCheckSize.Width;
            h = Math.Min(h, bm.Width);
            if (CheckAlign == ContentAlignment.MiddleLeft)
                dest = Rectangle.FromLTRB(0, (dest.Height - h) / 2, h, (dest.Height + h) / 2);
            else
                dest = Rectangle.FromLTRB(dest.Right - h - 1, (dest.Height - h) / 2, dest.Right - 1, (dest.Height + h) / 2);
            g.DrawImage(bm, dest, imageRect, GraphicsUnit.Pixel);
        }
    }
}
