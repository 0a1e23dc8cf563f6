/*
 * Turns a form with no system frame into a self-drawn window: a title bar docked on top, thin
 * black panels docked left, right and bottom, and a fill panel that takes every control added
 * later. One shared set of mouse handlers serves the title bar and all three edge panels. A press
 * records the start point and, through DetermineMouseLocation, chooses between sizing the window
 * from an edge or corner and dragging it by the title bar. Each move then shifts Location or
 * changes Size by the offset from that point, until a release clears both modes. Order matters in
 * construction: the frame panels must be added before mainPanel exists, and mainPanel must exist
 * before SetZOrder runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using GarroLio;

namespace ZaltaNix
{
    /// <summary>
    /// Borderless form that draws its own title bar and edge panels, and moves or resizes when
    /// those are dragged.
    /// </summary>
    public class KForm : Form
    {
        /// <summary>
        /// The edge panels are plain black strips whose only job is to catch the mouse for sizing.
        /// </summary>
        private Panel pnLeft;
        private Panel pnRight;
        private Panel pnBottom;
        /// <summary>
        /// Created last in the constructor; once set, OnControlAdded reroutes each new form control
        /// into it.
        /// </summary>
        private Panel mainPanel;
        private TitleBar titlePanel;
        private KButton btnClose;
        private KButton btnMin;
        private KButton btnMax;
        /// <summary>
        /// Two skins for the close button, swapped by the hover and leave handlers.
        /// </summary>
        private Bitmap bmCloseActive;
        private Bitmap bmCloseHover;
        /// <summary>
        /// Set by a press in the title bar's drag area and cleared by any release; while true,
        /// PanelMouseMove moves the window and skips the cursor and sizing code.
        /// </summary>
        private bool inDragMode;
        /// <summary>
        /// Set by a press on any sizing zone; while true, each move resizes the window by the
        /// offset from mouseStart.
        /// </summary>
        private bool inSizeMode;

        /// <summary>
        /// Reads borderTop, borderRight and the current Width, so the button position holds only
        /// for the form size at the time of the call.
        /// </summary>
        private void BuildCloseButton()
        {
            btnClose = new KButton();
            btnClose.ControlType = ECustomControlType.WindowCloseButton;
            bmCloseActive = ControlImages.GetImage("Windowframe_Close_buttons", true, 0);
            bmCloseHover = ControlImages.GetImage("Windowframe_Close_buttons", true, 1);
            btnClose.Text = "";
            btnClose.Image = bmCloseActive;
            btnClose.ImageAlign = ContentAlignment.MiddleCenter;
            btnClose.FlatStyle = FlatStyle.Flat;
            // The button is 4 pixels larger than the image each way, a 2 pixel margin per side;
            // with Width 300 and a 16 pixel image the button is 20 square and sits at x = 300 - 3
            // - 20 = 277, y = (20 - 20) / 2 = 0.
            Size sz = bmCloseActive.Size;
            sz.Width += 4;
            sz.Height += 4;
            btnClose.Size = sz;
            // Placed at the right end of the title bar, vertically centred within the borderTop
            // height.
            btnClose.Location = new Point(this.Width - borderRight - sz.Width, (borderTop - sz.Height) / 2);
            // MouseHover fires only after the pointer rests on the button, while MouseLeave fires
            // on exit, so the hover skin appears after a short pause.
            btnClose.MouseHover += new EventHandler(ButtonCloseMouseHover);
            btnClose.MouseLeave += new EventHandler(ButtonCloseMouseLeave);
        }

        private void BuildTitlePanel()
        {
            // TitleBar receives this form; the size gives a starting width and the borderTop
            // height, and the Top dock set afterwards keeps the width in step with the form.
            titlePanel = new TitleBar(this);
            titlePanel.Location = new Point(0, 0);
            titlePanel.Size = new Size(this.Width, borderTop);
            // The title bar shares the edge panels' handlers, so the sender decides which zone
            // rules apply.
            titlePanel.MouseDown += new MouseEventHandler(PanelMouseDown);
            titlePanel.MouseMove += new MouseEventHandler(PanelMouseMove);
            titlePanel.MouseUp += new MouseEventHandler(PanelMouseUp);
            titlePanel.MouseLeave += new EventHandler(PanelMouseLeave);
        }

        private void BuildSidePanels()
        {
            pnLeft = new Panel();
            pnLeft.BackColor = Color.Black;
            pnLeft.Location = new Point(0, borderTop);
            // Sizes here are starting values only; docking stretches each panel along its side of
            // the form.
            pnLeft.Size = new Size(borderLeft, this.Height - borderTop);
            pnLeft.Dock = DockStyle.Left;
            this.Controls.Add(pnLeft);

            pnRight = new Panel();
            pnRight.BackColor = Color.Black;
            pnRight.Location = new Point(this.Width - borderRight, borderTop);
            pnRight.Size = new Size(borderRight, this.Height - borderTop);
            pnRight.Dock = DockStyle.Right;
            this.Controls.Add(pnRight);

            pnBottom = new Panel();
            pnBottom.BackColor = Color.Black;
            pnBottom.Location = new Point(0, this.Height - borderBottom);
            pnBottom.Size = new Size(this.Width, borderBottom);
            pnBottom.Dock = DockStyle.Bottom;
            this.Controls.Add(pnBottom);

            // DetermineMouseLocation tells the panels apart by comparing the sender with each
            // panel field.
            pnLeft.MouseMove += new MouseEventHandler(PanelMouseMove);
            pnRight.MouseMove += new MouseEventHandler(PanelMouseMove);
            pnBottom.MouseMove += new MouseEventHandler(PanelMouseMove);
            pnLeft.MouseLeave += new EventHandler(PanelMouseLeave);
            pnRight.MouseLeave += new EventHandler(PanelMouseLeave);
            pnBottom.MouseLeave += new EventHandler(PanelMouseLeave);
            pnLeft.MouseDown += new MouseEventHandler(PanelMouseDown);
            pnRight.MouseDown += new MouseEventHandler(PanelMouseDown);
            pnBottom.MouseDown += new MouseEventHandler(PanelMouseDown);
            pnLeft.MouseUp += new MouseEventHandler(PanelMouseUp);
            pnRight.MouseUp += new MouseEventHandler(PanelMouseUp);
            pnBottom.MouseUp += new MouseEventHandler(PanelMouseUp);
        }

        private void BuildNonClient()
        {
            BuildTitlePanel();
            // Dock Top keeps the bar as wide as the form and borderTop pixels high.
            titlePanel.Dock = DockStyle.Top;

            this.Controls.Add(titlePanel);

            // The title panel is added before the side panels, so these add while mainPanel is
            // still null and OnControlAdded leaves them on the form.
            BuildSidePanels();
        }

        /// <summary>
        /// Calls BringToFront on mainPanel, so it needs mainPanel to be non-null; the constructor
        /// calls it only after adding mainPanel. pnBottom keeps its place in the z-order.
        /// </summary>
        private void SetZOrder()
        {
            // Docking lays out from the back, so bringing the side panels in front of the top panel
            // and then mainPanel in front of them lets the Fill dock lay out inside the border panels.
            titlePanel.BringToFront();
            pnLeft.BringToFront();
            pnRight.BringToFront();
            mainPanel.BringToFront();
        }

        /// <summary>
        /// Point.Empty means no press recorded, so a press exactly at (0,0) of a panel leaves
        /// PanelMouseMove doing neither drag nor size. The value is not reset on release; the mode
        /// flags decide whether it is used.
        /// </summary>
        private Point mouseStart = Point.Empty;
        private int borderRight = 3;
        private int borderLeft = 3;
        private int borderBottom = 3;
        /// <summary>
        /// borderTop is the title bar height; borderTopSizable is the strip at the very top of the
        /// title bar that sizes instead of dragging.
        /// </summary>
        private int borderTop = 20;
        private int borderTopSizable = 3;

        private Rectangle clientRect = Rectangle.Empty;

        /// <summary>
        /// Computed once and then cached, so later size changes are not reflected here.
        /// </summary>
        public Rectangle CRectangle
        {
            get
            {
                if (clientRect == Rectangle.Empty)
                {
                    // With a 300 by 300 form this gives (3, 20, 294, 277).
                    clientRect = new Rectangle(borderRight, borderTop, this.Width - borderLeft - borderRight, this.Height - borderBottom - borderTop);
                }
                return clientRect;
            }
        }

        public KForm()
        {
            // With no border style the system draws no frame, caption or sizing edges; the panels
            // built next take those roles.
            FormBorderStyle = FormBorderStyle.None;

            // Must run while mainPanel is still null; otherwise OnControlAdded would move the
            // title and edge panels into the content area.
            BuildNonClient();
            // Escape presses the close button.
            CancelButton = btnClose;
            mainPanel = new Panel();
            // These starting values are replaced by the Fill dock once the form lays out.
            mainPanel.Location = CRectangle.Location;
            mainPanel.Size = CRectangle.Size;
            mainPanel.Dock = DockStyle.Fill;
            this.Controls.Add(mainPanel);
            SetZOrder();
            //Form Style
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.UserPaint, true);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Once mainPanel exists, any control added to the form is moved into it, so callers
            // place content inside the borders.
            if (e.Control != mainPanel && mainPanel != null)
            {
                // Adding to mainPanel raises ControlAdded on mainPanel, not on the form, so this
                // move does not run again for the same control.
                this.Controls.Remove(e.Control);
                mainPanel.Controls.Add(e.Control);
            }
        }

        /// <summary>
        /// Each time the form loses focus the title panel is disabled and gets no mouse input, so a
        /// drag or top resize cannot start from it until OnGotFocus enables it again.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            titlePanel.Enabled = false;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            titlePanel.Enabled = true;
        }

        /// <summary>
        /// Swaps in the hover skin and repaints the button and then the whole form.
        /// </summary>
        private void ButtonCloseMouseHover(object sender, EventArgs e)
        {
            btnClose.Image = bmCloseHover;
            btnClose.Refresh();
            this.Refresh();
        }

        private void ButtonCloseMouseLeave(object sender, EventArgs e)
        {
            btnClose.Image = bmCloseActive;
            btnClose.Refresh();
            this.Refresh();
        }

        /// <summary>
        /// Maps a point in the sender panel's own coordinates to a sizing zone; none means no
        /// sizing applies there. Any point in the left or right panel counts as that whole edge.
        /// </summary>
        private EBorderLocation DetermineMouseLocation(Panel panel, Point mouse)
        {
            Console.WriteLine("Panel={0}", panel.ToString());
            if (panel == pnLeft)
            {
                return EBorderLocation.left;
            }
            if (panel == pnRight)
            {
                return EBorderLocation.right;
            }
            if (panel == pnBottom)
            {
                // Corners are detected only inside the bottom panel, within one border width from
                // either end.
                if (mouse.X < borderLeft)
                {
                    return EBorderLocation.bottomLeft;
                }
                // With Width 300 and borderRight 3, only X of 298 or more counts as the right
                // corner.
                if (mouse.X > this.Width - borderRight)
                {
                    return EBorderLocation.bottomRight;
                }
                return EBorderLocation.bottom;
            }
            // On a 300 wide form, (298, 1) on the title bar is topRight, (1, 10) is left, and
            // (150, 10) falls through to none, which PanelMouseDown turns into a drag.
            if (panel == titlePanel)
            {
                // Only the top 3 pixels of the title bar resize; the area below them drags the
                // window.
                if (mouse.Y < borderTopSizable)
                {
                    if (mouse.X < borderLeft)
                    {
                        return EBorderLocation.topLeft;
                    }
                    if (mouse.X > this.Width - borderRight)
                    {
                        return EBorderLocation.topRight;
                    }
                    return EBorderLocation.top;
                }
                if (mouse.X < borderLeft)
                {
                    return EBorderLocation.left;
                }
                if (mouse.X > this.Width - borderRight)
                {
                    return EBorderLocation.right;
                }
            }
            return EBorderLocation.none;
        }

        /// <summary>
        /// Serves every frame panel: drag when in drag mode, otherwise pick the cursor and, in size
        /// mode, resize. The zone is worked out again from the current pointer on each move, not
        /// kept from the press.
        /// </summary>
        private void PanelMouseMove(object sender, MouseEventArgs e)
        {
            Panel p = sender as Panel;

            Point mouse = new Point(e.X, e.Y);
            // mouseStart is reset below to the press point, so each move shifts the window by the
            // offset from that point; the panel moves with the form, which keeps the pointer at
            // the same panel position.
            if (inDragMode == true && mouseStart != Point.Empty)
            {
                // A press at (50,10) followed by a move reported at (55,12) shifts the window 5
                // right and 2 down.
                int deltaX = e.X - mouseStart.X;
                int deltaY = e.Y - mouseStart.Y;
                if (deltaX != 0 || deltaY != 0)
                {
                    Location = new Point(Location.X + deltaX, Location.Y + deltaY);
                }
                mouseStart = new Point(e.X - deltaX, e.Y - deltaY);
                return;
            }

            EBorderLocation loc = DetermineMouseLocation(p, mouse);
            Console.WriteLine("{3} ({0},{1}) ({2})", e.X, e.Y, mouseStart, loc);
            // The cursor is set on the form; each panel shows it as long as its own Cursor is left
            // unset.
            if (loc != EBorderLocation.none)
            {
                if (loc == EBorderLocation.bottom || loc == EBorderLocation.top)
                {
                    this.Cursor = Cursors.SizeNS;
                }
                if (loc == EBorderLocation.left || loc == EBorderLocation.right)
                {
                    this.Cursor = Cursors.SizeWE;
                }
                if (loc == EBorderLocation.bottomLeft || loc == EBorderLocation.topRight)
                {
                    this.Cursor = Cursors.SizeNESW;
                }
                if (loc == EBorderLocation.bottomRight || loc == EBorderLocation.topLeft)
                {
                    this.Cursor = Cursors.SizeNWSE;
                }
            }
            else
            {
                this.Cursor = Cursors.Default;
            }

            // The moving edge carries its panel with it, so in panel coordinates the pointer
            // returns near mouseStart and each delta stays small.
            if (inSizeMode == true && mouseStart != Point.Empty)
            {
                int x = Location.X;
                int y = Location.Y;
                int width = this.Width;
                int height = this.Height;
                int deltaX = e.X - mouseStart.X;
                int deltaY = e.Y - mouseStart.Y;

                // Pressing at X=1 on pnRight and moving to X=11 grows the width by 10; pnRight
                // then sits 10 further right, so the next event reads about X=1 again.
                if (loc == EBorderLocation.right)
                {
                    if (deltaX != 0)
                    {
                        width += deltaX;
                    }
                }
                // Left and top sides move the origin by the delta and change the size by the
                // opposite amount, so the far edge stays put; dragging the left edge 10 pixels
                // left gives x - 10 and width + 10.
                if (loc == EBorderLocation.left)
                {
                    if (deltaX != 0)
                    {
                        x += deltaX;
                        width -= deltaX;
                    }
                }
                if (loc == EBorderLocation.bottom)
                {
                    if (deltaY != 0)
                    {
                        height += deltaY;
                    }
                }
                if (loc == EBorderLocation.top)
                {
                    if (deltaY != 0)
                    {
                        y += deltaY;
                        height -= deltaY;
                    }
                }
                if (loc == EBorderLocation.bottomRight)
                {
                    if (deltaX != 0 || deltaY != 0)
                    {
                        width += deltaX;
                        height += deltaY;
                    }
                }
                if (loc == EBorderLocation.bottomLeft)
                {
                    if (deltaX != 0 || deltaY != 0)
                    {
                        x += deltaX;
                        width -= deltaX;
                        height += deltaY;
                    }
                }
                if (loc == EBorderLocation.topRight)
                {
                    if (deltaX != 0 || deltaY != 0)
                    {
                        y += deltaY;
                        height -= deltaY;
                        width += deltaX;
                    }
                }
                if (loc == EBorderLocation.topLeft)
                {
                    if (deltaX != 0 || deltaY != 0)
                    {
                        y += deltaY;
                        height -= deltaY;
                        x += deltaX;
                        width -= deltaX;
                    }
                }
                // Location is applied before Size, so a left or top resize is two separate window
                // changes.
                if (x != Location.X || y != Location.Y)
                {
                    Location = new Point(x, y);
                }
                if (width != this.Width || height != this.Height)
                {
                    this.Size = new Size(width, height);
                }
                // This evaluates to the previous mouseStart, so the reference point stays at the
                // press position.
                mouseStart = new Point(e.X - deltaX, e.Y - deltaY);
            }
        }

        /// <summary>
        /// Only the cursor is reset; leaving a panel does not end dragging or sizing.
        /// </summary>
        private void PanelMouseLeave(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// mouseStart is in the pressed panel's coordinates, which matches what PanelMouseMove
        /// later gets from that same panel.
        /// </summary>
        private void PanelMouseDown(object sender, MouseEventArgs e)
        {
            Panel p = sender as Panel;
            // Captured for both modes; sizing takes priority over dragging when the press lands on
            // an edge.
            mouseStart = new Point(e.X, e.Y);
            EBorderLocation loc = DetermineMouseLocation(p, mouseStart);
            if (loc != EBorderLocation.none)
            {
                inSizeMode = true;
                return;
            }
            
            // Only the title bar can start a drag, and only with a press outside every sizing
            // zone; the edge panels always report a zone, so a press there always sizes.
            if (sender == titlePanel)
            {
                inDragMode = true;
            }
        }

        private void TitlePanelMouseDown(object sender, MouseEventArgs e)
        {
            mouseStart = new Point(e.X, e.Y);
            inDragMode = true;
        }

        private void PanelMouseUp(object sender, MouseEventArgs e)
        {
            // Any button release ends both dragging and sizing.
            inDragMode = inSizeMode = false;
        }
    }
}
