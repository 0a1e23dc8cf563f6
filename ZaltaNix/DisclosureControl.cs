using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZaltaNix
{
	/// <summary>
	/// Collapsible section: a header button showing the control's Text, and the child controls
	/// under it. Collapsed, only the header is shown; expanded, the control takes SizeOriginal.
	/// </summary>
	public class DisclosureControl : UserControl
	{
		private KButton btnHeader;
		private bool expanded = true;
		private Size sizeOriginal;
		private Image imageIcon;
		private bool showIcon;

		public event EventHandler ExpandedChanged;

		public DisclosureControl()
		{
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			btnHeader = new KButton();
			btnHeader.Location = new Point(0, 0);
			btnHeader.Click += new EventHandler(HeaderClick);
			this.Controls.Add(btnHeader);
			SetHeader();
		}

		public Size ButtonSize
		{
			get { return btnHeader.Size; }
			set { btnHeader.Size = value; }
		}

		/// <summary>
		/// Setting a new value shows or hides the children, resizes the control to GetSize(value)
		/// and then raises ExpandedChanged.
		/// </summary>
		public bool Expanded
		{
			get { return expanded; }
			set
			{
				if (value == expanded)
					return;
				expanded = value;
				foreach (Control control in this.Controls)
				{
					if (control != btnHeader)
						control.Visible = value;
				}
				this.Size = GetSize(value);
				SetHeader();
				if (ExpandedChanged != null)
					ExpandedChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Expanded: SizeOriginal. Collapsed: the current width and the header height.
		/// </summary>
		public Size GetSize(bool expanded)
		{
			return expanded ? sizeOriginal : new Size(this.Width, btnHeader.Height);
		}

		public Image ImageIcon
		{
			get { return imageIcon; }
			set { imageIcon = value; SetHeader(); }
		}

		public bool ShowIcon
		{
			get { return showIcon; }
			set { showIcon = value; SetHeader(); }
		}

		/// <summary>
		/// The size of the expanded control.
		/// </summary>
		public Size SizeOriginal
		{
			get { return sizeOriginal; }
			set { sizeOriginal = value; }
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			SetHeader();
		}

		private void SetHeader()
		{
			btnHeader.Text = (expanded ? "\u25BC " : "\u25BA ") + this.Text;
			btnHeader.Icon = showIcon ? imageIcon as Bitmap : null;
		}

		private void HeaderClick(object sender, EventArgs e)
		{
			Expanded = !expanded;
		}
	}
}
