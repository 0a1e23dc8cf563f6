/*
 * An owner-drawn list box whose items can carry an icon scaled to the row height, painted at the
 * left of the row with the text shifted to its right. AddIconItem and AddFolderItem scale a bitmap
 * through GetFittingIcon and store it with its text in a ListItem. OnDrawItem later reads that
 * icon back and paints the icon and text itself, while other items get text only. No painting
 * happens while a designer hosts the control.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZaltaNix
{
  public class KListBox : ListBox
  {
    /// <summary>
    /// DesignMode is still false inside a constructor, before a site is set, so the license usage
    /// mode is also checked to catch construction by the designer.
    /// </summary>
    protected bool InDesignMode
    {
      get
      {
        if (this.DesignMode) return true;
        return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
      }
    }

    public KListBox()
    {
      try
      {
        this.DrawMode = DrawMode.OwnerDrawFixed; 
      }
      catch (Exception e)
      {
        // Outside the designer, a failure to switch to owner drawing is rethrown wrapped with the
        // DesignMode flag; inside it, the control carries on with the default draw mode.
        if (!InDesignMode)
        {
          throw new Exception ( string.Format( "Designer mode not set: {0}\n{1}", DesignMode, e.ToString() ) );
        }
      }
    }

    protected override void OnEnter(EventArgs e)
    {
      base.OnEnter(e);
    }

    /// <summary>
    /// Scales the icon to the fixed item height and keeps its aspect ratio: a 32x32 icon with a 16
    /// pixel row gives aspect 0.5 and a 16x16 result. The width is truncated, so a 20x15 icon at
    /// height 16 becomes 21 wide.
    /// </summary>
    private Bitmap GetFittingIcon(Bitmap icon)
    {
      Size fitSize = icon.Size;
      int height = this.GetItemHeight(0);
      float aspect = (float)height / (float)fitSize.Height;

      int width = (int)(fitSize.Width * aspect);
      Bitmap fittedIcon = new Bitmap(width, height);
      Graphics g = Graphics.FromImage(fittedIcon);
      g.DrawImage(icon, new Rectangle(0, 0, width, height));
      g.Dispose();

      return fittedIcon;
    }

    public void AddIconItem(Bitmap icon, string text)
    {
      Bitmap fittedIcon = GetFittingIcon(icon);

      ListItem item = new ListItem(text, fittedIcon);

      this.Items.Add(item);
    }

    public void AddFolderItem ( string text )
    {
      Bitmap icon = ControlImages.GetImage("FolderIcon");

      this.AddIconItem(icon, text);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
      if (!InDesignMode)
      {
        base.OnDrawItem(e);
        e.DrawBackground();
        Graphics g = e.Graphics;
        Bitmap icon = null;
        int shift = 0;

        // Only ListItem entries carry an icon; any other object is drawn as text alone, and an
        // index of -1 leaves just the background.
        if (e.Index >= 0 && this.Items[e.Index] != null)
        {
          if (this.Items[e.Index] is ListItem)
          {
            ListItem list_item = (ListItem)this.Items[e.Index];
            icon = list_item.Icon;

            if (icon != null)
            {
              g.DrawImage(icon, new Rectangle(e.Bounds.Location, icon.Size),
                          new Rectangle(0, 0, icon.Size.Width, icon.Size.Height), GraphicsUnit.Pixel);
              // The text rectangle starts after the icon, so a 16 pixel icon moves the text 16
              // pixels right and narrows it by the same amount.
              shift += icon.Width;
            }
          }
        }

        if (e.Index >= 0)
        {
          using (SolidBrush textBrush = new SolidBrush (e.ForeColor))
          {
            g.DrawString(this.Items[e.Index].ToString(), e.Font, textBrush,
                         new Rectangle(e.Bounds.X + shift, e.Bounds.Y, e.Bounds.Width - shift, e.Bounds.Height));
          }
        }
      }
    }

    public class ListItem
    {
      private string txt;
      private Bitmap icon;

      public Bitmap Icon
      {
        get { return this.icon; }
        set { this.icon = value; }
      }

      public string Text
      {
        get { return this.txt; }
        set { this.txt = value; }
      }

      public ListItem(string txt, Bitmap icon)
      {
        this.txt = txt;
        this.icon = icon;
      }

      public override string ToString()
      {
        return this.txt;
      }
    }
  }
}
