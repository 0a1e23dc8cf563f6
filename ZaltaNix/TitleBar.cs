/*
 * A custom window title bar placed on a KForm that shows the form's caption plus close, minimize
 * and maximize buttons, and forwards mouse presses on its child controls to its own mouse events.
 * Children are built once, when the handle is first created. The buttons come first because the
 * label's width depends on where they end, and the hooks come last because they need the glass
 * panel made alongside the label. The bar enables or disables itself as the form gains or loses
 * focus, and the buttons change the form's window state or close it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GarroLio;

namespace ZaltaNix
{
  public class TitleBar : RoundedPanel
  {
    /// <summary>
    /// The parent must be non-null, and its focus events drive Enabled through WindowGotFocus and
    /// WindowLostFocus.
    /// </summary>
    public TitleBar(KForm parent)
    {
      base.ControlType = ECustomControlType.ExtendedGlass;
      this.parent = parent;
      this.parent.GotFocus += new EventHandler(this.WindowGotFocus);
      this.parent.LostFocus += new EventHandler(this.WindowLostFocus);
    }

    private KForm parent;
    private Label lblText;
    private KButton btnClose;
    private KButton btnMin;
    private KButton btnMax;
    private Panel glassPanel;
    /// <summary>
    /// Every system button is laid out and centered as if it had this size.
    /// </summary>
    private readonly Size SysButtonSize = new Size(9, 9);
    /// <summary>
    /// Left edge of the leftmost system button slot, set by BuildButtons and read by BuildLabel to
    /// bound the caption width.
    /// </summary>
    private int sysStart;

    protected override void OnHandleCreated(EventArgs e)
    {
      base.OnHandleCreated(e);
      // Built once; a recreated handle keeps the children already built.
      if (btnClose != null)
        return;
      BuildButtons();
      BuildLabel();
      SetHooks();
    }

    private void BuildButtons()
    {
      // Buttons are laid out right to left, 13 pixels apart. With Width 300, close sits at x 287,
      // minimize at 274 and maximize at 261, and (Height - 9) / 2 centers them vertically, giving
      // 7 for a height of 24.
      int btnOffset = SysButtonSize.Width + 4;
      // This local shadows the field; its final value is copied to the field at the end.
      int sysStart = Width - btnOffset;

      btnClose = new KButton(ECustomControlType.XWindowClose);
      btnClose.Location = new Point(sysStart, (this.Height - SysButtonSize.Height) / 2);
      btnClose.BackColor = Color.Transparent;
      btnClose.Anchor = AnchorStyles.Right;
      this.Controls.Add(btnClose);

      btnMin = new KButton(ECustomControlType.XWindowMinimize);
      sysStart -= btnOffset;
      btnMin.Location = new Point(sysStart, (this.Height - SysButtonSize.Height) / 2);
      btnMin.BackColor = Color.Transparent;
      this.Controls.Add(btnMin);
      // A hidden button still occupies its slot, so the caption does not widen when minimize or
      // maximize is turned off.
      btnMin.Visible = parent.MinimizeBox;
      btnMin.Anchor = AnchorStyles.Right;

      btnMax = new KButton(ECustomControlType.XWindowMaximize);
      sysStart -= btnOffset;
      btnMax.Location = new Point(sysStart, (this.Height - SysButtonSize.Height) / 2);
      btnMax.BackColor = Color.Transparent;
      btnMax.Anchor = AnchorStyles.Right;
      this.Controls.Add(btnMax);
      btnMax.Visible = parent.MaximizeBox;

      this.sysStart = sysStart;
    }
    
    private void SetHooks()
    {
      btnClose.Click += new EventHandler(ButtonCloseClick);
      btnMin.Click += new EventHandler(ButtonMinClick);
      btnMax.Click += new EventHandler(ButtonMaxClick);
      glassPanel.MouseDown += new MouseEventHandler(ControlMouseDown);
      glassPanel.MouseMove += new MouseEventHandler(ControlMouseMove);
      glassPanel.MouseUp += new MouseEventHandler(ControlMouseUp);
    }

    private void UnSetHooks()
    {
      btnClose.Click -= new EventHandler(ButtonCloseClick);
      btnMin.Click -= new EventHandler(ButtonMinClick);
      btnMax.Click -= new EventHandler(ButtonMaxClick);
      glassPanel.MouseDown -= new MouseEventHandler(ControlMouseDown);
      glassPanel.MouseMove -= new MouseEventHandler(ControlMouseMove);
      glassPanel.MouseUp -= new MouseEventHandler(ControlMouseUp);
    }

    private void BuildLabel()
    {
      lblText = new System.Windows.Forms.Label();

      lblText.Text = parent.Text;
      lblText.BackColor = Color.Transparent;
      lblText.Font = new Font("Tahoma", 11, FontStyle.Bold, GraphicsUnit.Pixel);
      // The caption starts at x 10 and is sysStart - 10 wide, so it ends at the leftmost button
      // slot; it is 251 wide when sysStart is 261.
      lblText.Size = new Size(sysStart - 10, lblText.PreferredHeight);
      // The font size is in pixels, so a 24 pixel bar places the caption at (24 - 11 - 1) / 2 = 6.
      lblText.Location = new Point(10, (this.Height - (int)lblText.Font.Size - 1) / 2);
      // The color is chosen once, from the form's focus at build time, and the focus handlers do
      // not update it.
      lblText.ForeColor = parent.Focused ? Color.FromArgb(240, 240, 240) : Color.FromArgb(170, 170, 170 );

      this.Controls.Add(lblText);

      lblText.MouseDown += new MouseEventHandler(ControlMouseDown);
      lblText.MouseMove += new MouseEventHandler(ControlMouseMove);
      lblText.MouseUp += new MouseEventHandler(ControlMouseUp);

      // Added last, the glass panel sits behind the buttons and label in z-order and covers the
      // whole bar to catch presses elsewhere on it.
      glassPanel = new Panel();
      glassPanel.BackColor = Color.Transparent;
      glassPanel.Size = this.Size;
      glassPanel.Location = new Point( 0, 0 );
      this.Controls.Add(glassPanel);
    }

    private void WindowGotFocus(object sender, EventArgs e)
    {
      this.Enabled = true;
    }

    private void WindowLostFocus(object sender, EventArgs e)
    {
      this.Enabled = false;
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      // Hooks exist only once the handle has been created; before that both fields are null and
      // there is nothing to detach.
      if (btnClose != null && glassPanel != null)
        UnSetHooks();
    }

    #region TitleBar Drag
    /// <summary>
    /// Presses on the label and glass panel are raised as the bar's own mouse events with the
    /// arguments unchanged, so listeners on the bar see coordinates relative to the child.
    /// </summary>
    private void ControlMouseDown(object sender, MouseEventArgs e)
    {
      this.OnMouseDown(e);
    }

    private void ControlMouseMove(object sender, MouseEventArgs e)
    {
      this.OnMouseMove(e);
    }

    private void ControlMouseUp(object sender, MouseEventArgs e)
    {
      this.OnMouseUp(e);  
    }
    #endregion TitleBar Drag

    #region Button Handlers
    private void ButtonCloseClick(object sender, EventArgs e) 
    {
      parent.Close();
    }

    private void ButtonMaxClick(object sender, EventArgs e)
    {
      // Maximize toggles between Maximized and Normal, and the minimize handler below does the
      // same with Minimized.
      parent.WindowState = parent.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    private void ButtonMinClick(object sender, EventArgs e)
    {
      parent.WindowState = parent.WindowState == FormWindowState.Minimized ? FormWindowState.Normal : FormWindowState.Minimized;
    }
    #endregion Button Handlers
  }
}
