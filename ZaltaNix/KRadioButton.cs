/*
 * A radio button that paints a bitmap from ControlImages over its check glyph. It picks among four
 * preloaded images by checked and enabled state, and places the image at the left or right edge
 * according to CheckAlign.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace ZaltaNix
{
  public class KRadioButton : RadioButton
  {
    private Bitmap imgOff;
    private Bitmap imgOn;
    private Bitmap imgFocus;
    private Bitmap imgDisabledOff;
    private Bitmap imgDisabledOn;

    public KRadioButton()
    {
      ResourceManager images = new ResourceManager("ZaltaNix.ControlImages", this.GetType().Assembly);

      imgOff = ControlImages.GetImage("RadioButtons", true, 0);
      imgOn = ControlImages.GetImage("RadioButtons", true, 3);
      imgFocus = ControlImages.GetImage("RadioButtons", true, 1);
      imgDisabledOff = ControlImages.GetImage("RadioButtons", true, 2);
      imgDisabledOn = ControlImages.GetImage("RadioButtons", true, 5);

      // The transparent-background style has to be set before BackColor is made transparent, or
      // the control rejects the transparent color.
      this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
      this.BackColor = Color.Transparent;
      this.Font = new System.Drawing.Font("Tahoma", 9F, GraphicsUnit.Point);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      // The base paints the text and glyph first, and the image is then drawn on top of the glyph
      // area.
      base.OnPaint(e);

      Graphics g = e.Graphics;
      Bitmap img = Checked ? (this.Enabled ? imgOn : imgDisabledOn) : (this.Enabled ? imgOff : imgDisabledOff);
      Rectangle src = new Rectangle(0, 0, img.Width, img.Height);
      Rectangle dst = this.ClientRectangle;
      // The square's side is the system check size capped at the image width; with a client height
      // of 20 and a side of 13, the box spans rows 3 to 16.
      int iconSize = Math.Min(SystemInformation.MenuCheckSize.Width, img.Width);
      
      if (CheckAlign == ContentAlignment.MiddleLeft)
      {
        dst = Rectangle.FromLTRB(0, (dst.Height - iconSize) / 2, iconSize, (dst.Height + iconSize) / 2);
      }
      else
      {
        // Any alignment other than MiddleLeft puts the image at the right edge with a one pixel
        // margin.
        dst = Rectangle.FromLTRB(dst.Right - iconSize - 1, (dst.Height - iconSize ) / 2, dst.Right - 1, (dst.Height + iconSize)/ 2);
      }
      
      g.DrawImage(img, dst, src, GraphicsUnit.Pixel);
    }
  }
}
