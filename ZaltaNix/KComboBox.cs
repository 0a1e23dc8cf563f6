/*
 * Draws a combo box in drop-down-list style from bitmap skins: OnPaint draws the closed face and
 * OnDrawItem draws each list row. The constructor slices one source image into four state sets and
 * loads the arrow glyph and check mark. OnPaint picks a set from the focus, sunken and enabled
 * state, joins it to the face size, overlays the glyph and draws the text. Rows holding MenuItem
 * objects get a check column, separators and greyed text. Choosing an enabled MenuItem row clicks
 * it, choosing a disabled one restores the previous selection, and SetSelectedIndex changes the
 * selection without a click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Quarevel.Utils;

namespace ZaltaNix
{
    public class KComboBox : ComboBox
    {
        /// <summary>
        /// Each state set is an array of pieces that ControlImages.BuildJoinedControl stitches to
        /// any target size; allImages keeps all four by their slice index in the source image.
        /// </summary>
        private Bitmap[] images;
        private Bitmap[] imagesSunken;
        private Bitmap[] imagesActive;
        private Bitmap[] imagesDisabled;
        private Bitmap[][] allImages;

        private int cWidth;
        private int cHeight;

        private Bitmap imgGlyph;
        private Bitmap imgGlyphActive;
        private Bitmap imgGlyphPressed;
        private Bitmap imgGlyphDisabled;
        private Bitmap imgCheck;

        /// <summary>
        /// OnDropDown sets this, and OnLostFocus and every OnPaint clear it, so the sunken skin
        /// shows only in the paint that follows a drop-down.
        /// </summary>
        private bool isSunken;


        //constructor
        public KComboBox()
        {
            // UserPaint hands the closed face to OnPaint, and OwnerDrawFixed sends each row of the
            // list, all of one ItemHeight, to OnDrawItem.
            SetStyle(ControlStyles.UserPaint, true);
            this.ResizeRedraw = true;
            this.DrawMode = DrawMode.OwnerDrawFixed;

            SliceImages();

            imgGlyph = ControlImages.GetImage("ComboGlyph", true, 0);
            imgGlyphActive = ControlImages.GetImage("ComboGlyph", true, 1);
            imgGlyphPressed = ControlImages.GetImage("ComboGlyph", true, 2);
            imgGlyphDisabled = ControlImages.GetImage("ComboGlyph", true, 3);

            // Frame 5 of the check box strip is the mark drawn in the left column of checked
            // MenuItem rows.
            imgCheck = ControlImages.GetImage("CheckBox", true, 5);

            // The style comes first: a drop-down list has no text box, which under Mono refuses a transparent colour.
            this.DropDownStyle = ComboBoxStyle.DropDownList;
            // WinForms rejects a transparent BackColor with an exception unless
            // SupportsTransparentBackColor is enabled first.
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = Color.Transparent;
            this.Font = new Font("Tahoma", 9, GraphicsUnit.Point);
        }

        void SliceImages()
        {
            // The source is read as four stacked states, and each slice is requested as a square
            // as wide as the source.
            int sections = 4;
            string fileName = "ComboBox";
            Bitmap imgSrc = ControlImages.GetImage(fileName);
            allImages = new Bitmap[sections][];

            for (int i = 0; i < sections; i++)
            {
                allImages[i] = ControlImages.SliceImage(imgSrc, i, new Size(imgSrc.Width, imgSrc.Width), sections);
            }

            // The slice order in the source is normal, disabled, sunken and then active, which
            // differs from the order of the fields.
            images = allImages[0];
            imagesSunken = allImages[2];
            imagesActive = allImages[3];
            imagesDisabled = allImages[1];

            cWidth = images[0].Width;
            cHeight = images[0].Height;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            try
            {
                Rectangle r = e.Bounds;
                Brush br = new SolidBrush(Color.Red);
                bool isInEditMode = (e.State & DrawItemState.ComboBoxEdit) == DrawItemState.ComboBoxEdit;
                bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                bool isFocused = (e.State & DrawItemState.Focus) == DrawItemState.Focus;

                // With a negative index there is no item to read, so the row is skipped, just like
                // the edit-portion draw, which OnPaint covers.
                bool isSeparator = e.Index < 0;

                if (isInEditMode || isSeparator)
                {
                    if (br != null) br.Dispose();
                    return;
                }

                // The joined skin covers the whole drop-down plus the edit box, so each row's strip
                // is read one edit box height further down in it.
                int height = MaxDropDownItems * ItemHeight + DisplayRectangle.Height;
                int width = DropDownWidth;
                // With MaxDropDownItems 8, ItemHeight 16 and a display height of 21, the bitmap is
                // DropDownWidth by 149 pixels, and a row at Y 32 copies its strip from Y 53 of the
                // skin.
                Bitmap bmp = new Bitmap(width, height);
                using (Graphics graph = Graphics.FromImage(bmp))
                {
                    // Where the skin is transparent, the row shows this white fill.
                    graph.FillRectangle(Brushes.White, e.Bounds);
                    Rectangle itemRect = new Rectangle(0, 0, width, height);

                    // Only the matching strip of the full-height skin is copied, onto the row itself.
                    r = new Rectangle(r.X, r.Y + DisplayRectangle.Height, r.Width, r.Height);
                    object obj = Items[e.Index];
                    string text = obj.ToString();
                    // A row whose text is "-" is a separator: it never gets the sunken skin and
                    // its text is not drawn, and it gets a line only if the item is a MenuItem.
                    bool isSeparatorItem = text == "-";
                    // Only a row that is both selected and focused gets the sunken skin; every
                    // other row uses the active skin.
                    Bitmap[] imagesToUse = (isSelected && isFocused == true && !isSeparatorItem) ? imagesSunken : imagesActive;
                    // The skin is joined at the full drop-down size on every call so that its
                    // rounded ends fall at the list's top and bottom; the next call then crops out
                    // one row.
                    using (Bitmap btnToDraw = ControlImages.BuildJoinedControl(imagesToUse, itemRect.Size, false))
                    {
                        graph.DrawImage(btnToDraw, e.Bounds, r, GraphicsUnit.Pixel);
                    }

                    MiscUtils.TraceMsg("Building element #{1} state='{2}' txt='{3}' in {0}", e.Bounds.ToString(), e.Index, e.State, text);

                    StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Near;
                    format.FormatFlags = StringFormatFlags.NoWrap;

                    bool hasCheckboxItem = false;
                    // If any item is a MenuItem, every row reserves a 15-pixel column on the left
                    // for check marks, so the text stays aligned across rows.
                    foreach (object o in Items)
                    {
                        if (o is MenuItem)
                        {
                            hasCheckboxItem = true;
                            break;
                        }
                    }

                    int left = (hasCheckboxItem == true ? 15 : 1);
                    SizeF size = graph.MeasureString(text, Font);
                    // The text is centred vertically. For a 16-pixel row and text 14 pixels high,
                    // it starts 1 pixel below the row top.
                    Rectangle bounds = new Rectangle(e.Bounds.X + left, e.Bounds.Y + (int)(e.Bounds.Height - size.Height) / 2, e.Bounds.Width - left, e.Bounds.Height);

                    Color fontColor = ForeColor;
                    if (obj is MenuItem)
                    {
                        MenuItem mi = obj as MenuItem;
                        if (mi.Checked == true)
                        {
                            // The mark is centred in the 15-pixel column. A mark 11 pixels wide
                            // starts at x 2.
                            graph.DrawImage(imgCheck, new Rectangle(new Point((15 - imgCheck.Width) / 2, e.Bounds.Y + (e.Bounds.Height - imgCheck.Height) / 2), imgCheck.Size));
                        }

                        if (isSeparatorItem)
                        {
                            // The separator line runs from x 5 to 10 pixels short of the row
                            // width, across the row's middle.
                            graph.DrawLine(Pens.Black, 5, e.Bounds.Y + e.Bounds.Height / 2, e.Bounds.Width - 10, e.Bounds.Y + e.Bounds.Height / 2);
                        }

                        if (mi.Enabled == false)
                        {
                            fontColor = Color.Gray;
                        }
                    }

                    if (isSeparatorItem == false)
                    {
                        using (Brush fontBrush = new SolidBrush(fontColor))
                        {
                            graph.DrawString(text, e.Font, fontBrush, bounds, format);
                        }
                    }
                    if (format != null) format.Dispose();
                    if (br != null) br.Dispose();
                }

                // Only the row area of the bitmap was painted and the rest stays transparent, so
                // drawing it at the origin changes just this row.
                e.Graphics.DrawImage(bmp, Point.Empty);
                bmp.Dispose();
            }
            catch (Exception ex)
            {
                MiscUtils.TraceMsg("Got exception in DrawItem of KComboBox: {0}", ex);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            Console.WriteLine("ClipRect={0}", e.ClipRectangle);
            // Every repaint redraws the whole face, since the background is not painted. The
            // parent's colour fills the area around the rounded skin, which gives the
            // transparent look.
            g.Clear(this.Parent.BackColor);

            // The tests run in order and each later match overrides the earlier ones, so disabled
            // beats sunken, sunken beats focused, and focused beats normal.
            Bitmap[] imagesToUse = images;
            if (this.Focused == true)
            {
                imagesToUse = imagesActive;
            }
            if (isSunken)
            {
                imagesToUse = imagesSunken;
            }
            if (Enabled == false)
            {
                imagesToUse = imagesDisabled;
            }
            Rectangle wr = DisplayRectangle;
            Rectangle r = RectangleListAndText;
            // Clearing the flag here limits the sunken look to this paint, and the skin is then
            // joined at the face size.
            isSunken = false;
            Bitmap btnToDraw = ControlImages.BuildJoinedControl(imagesToUse, (isSunken == true) ? r.Size : wr.Size, false);
            Graphics gr = Graphics.FromImage(btnToDraw);
            // The glyph sits 5 pixels in from the right edge and is centred vertically. For a face
            // 120 by 21 and a 9 by 5 glyph, it lands at (106, 8).
            Rectangle dest = new Rectangle(wr.Width - imgGlyph.Width - 5, (wr.Height - imgGlyph.Height) / 2, imgGlyph.Width, imgGlyph.Height);
            Rectangle src = new Rectangle(new Point(0, 0), imgGlyph.Size);
            gr.DrawImage(imgGlyph, dest, src, GraphicsUnit.Pixel);
            gr.Dispose();

            g.DrawImage(btnToDraw, 0, 0);
            btnToDraw.Dispose();

            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Near;
            format.FormatFlags = StringFormatFlags.NoWrap;
            SizeF size = g.MeasureString(Text, Font);
            // The text starts 5 pixels from the left, and its width stops 20 pixels short so it
            // does not run under the glyph.
            Rectangle bounds = new Rectangle(5, (int)(Height - size.Height) / 2, DisplayRectangle.Width - 20, DisplayRectangle.Height);
            g.DrawString(Text, Font, (this.Enabled == true) ? ControlImages.DefaultFontBrush : Brushes.Gray, bounds, format);
            format.Dispose();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        /// <summary>
        /// Repainting at once lets the face switch to the active skin as soon as focus arrives.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Refresh();
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            Refresh();
        }

        /// <summary>
        /// Losing focus drops any pending sunken look before the face is repainted.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            isSunken = false;
            Refresh();
        }

        protected override void OnDropDown(EventArgs e)
        {
            base.OnDropDown(e);

            Console.WriteLine("In dropdown DroppedDown: {0}", DroppedDown);
            isSunken = true;
            Refresh();
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            Refresh();
        }

        /// <summary>
        /// The list height counts at most MaxDropDownItems rows. With 3 items, a maximum of 8 and
        /// ItemHeight 16, it is 48.
        /// </summary>
        private Rectangle RectangleListBox
        {
            get
            {
                int height = Math.Min(MaxDropDownItems, Items.Count) * ItemHeight;
                int width = DropDownWidth;
                return new Rectangle(0, 0, width, height);
            }
        }

        /// <summary>
        /// The edit box height is added to the list height, so 48 plus 21 gives 69.
        /// </summary>
        private Rectangle RectangleListAndText
        {
            get
            {
                Rectangle list = RectangleListBox;
                list.Height += this.DisplayRectangle.Height;
                return list;
            }
        }

        /// <summary>
        /// When SelectedIndex is within Items, Text returns that item's ToString; otherwise, as for
        /// index -1, it falls back to the base text.
        /// </summary>
        public override string Text
        {
            get
            {
                if (this.SelectedIndex >= 0 && this.Items != null && this.Items.Count > this.SelectedIndex)
                {
                    return this.Items[this.SelectedIndex].ToString();
                }
                return base.Text;
            }
            set
            {
                base.Text = value;
            }
        }

        /// <summary>
        /// TriggerMenuItem clears selectionValid when a disabled item is chosen, and
        /// lastSelectedIndex holds the last accepted index, starting at -1.
        /// </summary>
        private bool selectionValid = true;
        private int lastSelectedIndex = -1;

        /// <summary>
        /// This clicks the selected MenuItem if it is enabled, or marks the choice invalid so that
        /// OnSelectedIndexChanged restores the previous one. Items that are not MenuItems are
        /// ignored.
        /// </summary>
        private void TriggerMenuItem()
        {
            if (this.SelectedIndex >= 0 && this.Items != null && this.Items.Count > this.SelectedIndex && this.Items[this.SelectedIndex] is MenuItem)
            {
                MenuItem mi = this.Items[this.SelectedIndex] as MenuItem;
                if (mi.Enabled == true)
                {
                    mi.PerformClick();
                }
                else
                {
                    selectionValid = false;
                }
                Refresh();
            }
        }

        /// <summary>
        /// This one-shot flag, set by SetSelectedIndex and cleared at the end of the next
        /// OnSelectedIndexChanged, keeps a selection made in code from clicking its menu item.
        /// </summary>
        private bool menuClicksDisabled = false;

        public void SetSelectedIndex(int index)
        {
            // Assigning an unchanged index raises no change event, so without this guard the flag
            // would stay set and swallow the next user selection.
            if (this.SelectedIndex != index)
            {
                menuClicksDisabled = true;
                this.SelectedIndex = index;
            }
        }

        /// <summary>
        /// The first checked MenuItem becomes the selection without a click. If no item is checked,
        /// the selection is left unchanged.
        /// </summary>
        public void UpdateSelectedMenuIndex()
        {
            if (Items != null)
            {
                for(int i = 0; i < Items.Count; i++)
                {
                    if (Items[i] is MenuItem)
                    {
                        MenuItem mi = Items[i] as MenuItem;
                        if (mi.Checked)
                        {
                            SetSelectedIndex(i);
                            return;
                        }
                    }
                }
            }
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            // selectionValid is reset before TriggerMenuItem runs, because that call may clear it
            // for this change only.
            selectionValid = true;

            base.OnSelectedIndexChanged(e);
            Refresh();
            if (menuClicksDisabled == false)
            {
                TriggerMenuItem();
            }
            menuClicksDisabled = false;
            if (selectionValid == true)
            {
                lastSelectedIndex = this.SelectedIndex;
            }
            else
            {
                // A revert goes through SetSelectedIndex, so it clicks nothing. The nested change
                // event then records the restored index. For example, with item 1 disabled and
                // last index 0, choosing 1 returns the selection to 0. A last index of -1 also
                // passes this test and clears the selection.
                if (Items != null && lastSelectedIndex < Items.Count)
                {
                    SetSelectedIndex(lastSelectedIndex);
                }
                else
                {
                    SetSelectedIndex(-1);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
