/*
 * Draws a strip of stacked, vertically written text buttons and tracks which one is selected.
 * Setting ButtonList measures each label, stores one layout rectangle per label in txtRect and
 * resizes the control to fit. OnPaintBackground renders the buttons into an off-screen bitmap laid
 * out along one axis, and rotates it when the control is wider than tall. OnMouseClick hit-tests
 * the same rectangles along the stacking axis, updates selectedIndex and raises
 * SelectedIndexChanged. The rectangles, selectedIndex and isVertical are the state that painting
 * and hit-testing share.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace ZaltaNix
{
    public class PanelSwitcher : Control
    {
        /// <summary>
        /// Gap before the first label along the stack; it equals margin, which is what keeps the
        /// painted text aligned with txtRect.
        /// </summary>
        private const int spaceH = 8;
        /// <summary>
        /// Padding on each side of a label inside its button, so every button is its label length
        /// plus 2 * spaceV along the stack.
        /// </summary>
        private const int spaceV = 8;
        private const int spaceR = 4;

        private Font ft = new Font("Tahoma", 8, FontStyle.Regular);
        /// <summary>
        /// Vertical text direction is used both for measuring in ButtonList and for drawing, so the
        /// measured sizes match the drawn text.
        /// </summary>
        private System.Drawing.StringFormat frm = new StringFormat(StringFormatFlags.DirectionVertical);

        private const int margin = 8;

        private List<string> btnList;
        public List<string> ButtonList
        {
            get { return btnList; }
            // Lays labels out one after another along y: with labels 40 high the first rectangle
            // starts at y = 8 and the second at 8 + 40 + 16 = 64. Reading this.Handle creates the
            // window handle if it does not exist yet.
            set 
            {
                btnList = value;
                int x = 0;
                int y = spaceH;
                int maxW = 0;
                int maxH = 0;
                // One rectangle per label, indexed like btnList by painting and hit-testing; the
                // two stay in step only while the list is replaced through this setter.
                txtRect = new Rectangle[btnList.Count];
                for(int i=0; i<btnList.Count; i++)
                {
                    string s1 = btnList[i];
                    Size s = Graphics.FromHwnd(this.Handle).MeasureString(s1, ft, int.MaxValue, frm).ToSize();
                    txtRect[i] = new Rectangle(new Point(x, y), s);
                    if(maxW < s.Width) maxW = s.Width;
                    // maxH sums the label heights: two labels of height 40 give 80 before spacing
                    // is added.
                    maxH += s.Height;
                    y += s.Height + spaceV * 2;
                }
                // Width is the widest label plus margin on both sides.
                maxW += margin*2;
                // Adds spaceV above and below each button. For two labels of height 40 this gives a
                // height of 80 + 32 = 112.
                maxH += spaceV * 2 * btnList.Count;
                this.Size = new System.Drawing.Size(maxW, maxH);
                ZaltaNix.Utils.ThreadSafeAccess.InvokeRefresh(this);   
            }
        }

        private int selectedIndex = 0;
        /// <summary>
        /// Setting this neither repaints nor raises SelectedIndexChanged; only a click does both.
        /// </summary>
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set { selectedIndex = value; }
        }

        bool isVertical;

        /// <summary>
        /// The isVertical argument is only a starting value; OnPaintBackground overwrites it from
        /// the control's shape on every paint.
        /// </summary>
        public PanelSwitcher(bool isVertical)
        {
            this.isVertical = isVertical;
            InitializeComponent();
            // These styles make the control do all its own painting through a double buffer, so
            // the bitmap drawing below does not flicker.
            base.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            base.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            base.SetStyle(ControlStyles.UserPaint, true);
        }

        private EventHandler selectedIndexChanged;
        public event EventHandler SelectedIndexChanged
        {
            add
            {
                selectedIndexChanged += value;
            }
            remove { selectedIndexChanged -= value; }
        }
        private System.Drawing.Rectangle[] txtRect;

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (txtRect == null || txtRect.Length == 0) return;
            // p is the click coordinate along the stacking axis: Y normally, X when the painted
            // bitmap is rotated, because the rotation turns the layout's y axis into the control's
            // x axis.
            int p = e.Y;
            for (int i = 0; i < txtRect.Length; i++)
            {
                Rectangle rct = txtRect[i];
                if(isVertical) p = e.X;
                // Bounds are strict and the rectangles cover only the labels, so a click on an
                // edge or in the spaceV padding selects nothing; clicking the already selected
                // button raises no event.
                if (selectedIndex != i && p > rct.Top && p < rct.Bottom)
                {
                    selectedIndex = i;
                    this.Refresh();
                    // Listeners receive this control as sender and null event arguments.
                    if (selectedIndexChanged != null)
                        selectedIndexChanged(this, null);
                }
            }
        }

        private List<string> prevList = null;

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            // Orientation follows the shape: a control wider than tall gets the rotated layout.
            this.isVertical = this.Width > this.Height;
            if (btnList != null && btnList.Count > 0)
            {
                bool equal = (prevList != null);
                if (equal)
                {
                    foreach (string s in prevList)
                    {
                        if (!btnList.Contains(s))
                        {
                            equal = false;
                            break;
                        }
                    }
                }
                {
                    // The bitmap is allocated in layout orientation, with width and height swapped
                    // when it will be rotated afterwards.
                    Bitmap b = new Bitmap(isVertical ? this.Height : this.Width, isVertical ? this.Width : this.Height);

                    int x = 0;
                    int y = 0;

                    if (!isVertical)
                    {
                        x = this.Width;
                    }
                    else
                    {
                        y = this.Height;
                    }

                    Graphics gb = Graphics.FromImage(b);
                    using (SolidBrush backBrush = new SolidBrush(this.BackColor))
                    {
                        gb.FillRectangle(backBrush, this.ClientRectangle);
                    }

                    x = 0;
                    y = 0;
                    for (int i = 0; i < btnList.Count; i++)
                    {
                        string s = btnList[i];
                        Size textSize = txtRect[i].Size;
                        string idImage = (selectedIndex == i ? "ButtonsWorkflow" : "ButtonsWorkflow");
                        // Frame 1 of the button image marks the selected button and frame 2 the
                        // others; only the frame differs. Each button starts spaceV above its label.
                        int nIndex = (selectedIndex == i ? 1 : 2);
                        // Each button image is stretched to Width - margin across and to its label
                        // height plus 2 * spaceV along the stack, so it covers the label with
                        // spaceV before and after it.
                        using (Bitmap btn = ControlImages.BuildJoinedControl(ControlImages.SliceImage(ControlImages.GetImage(idImage, true, nIndex)), new Size(this.Width - margin, textSize.Height + spaceV * 2), false))
                        {
                            gb.DrawImage(btn, new Point(txtRect[i].X + 4, txtRect[i].Y - spaceV));
                        }
                        // y restarts at 0 and advances exactly as in ButtonList, so y + margin
                        // equals txtRect[i].Y: for labels 40 high the second label is drawn at 56
                        // + 8 = 64.
                        gb.DrawString(s, ft, Brushes.Black, new PointF(x + margin, y + margin), frm);

                        y += textSize.Height + spaceV * 2;
                    }
                    if (isVertical)
                    {
                        // Rotating by 270 degrees lays the stack out across the control's width.
                        b.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    }
                    e.Graphics.DrawImage(b, Point.Empty);
                    gb.Dispose();
                    b.Dispose();
                    // Remembers the labels that were last painted.
                    prevList = new List<string>(btnList);
                }
            }
        }

        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
