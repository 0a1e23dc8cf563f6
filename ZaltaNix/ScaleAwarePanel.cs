using System;
using System.ComponentModel;
using System.Windows.Forms;

using GarroLio;

namespace ZaltaNix {
	/// <summary>
	/// Panel which notifies its central location when it is scaled.
	/// </summary>
	public class ScaleAwarePanel : System.Windows.Forms.UserControl {

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Triggered when this panel is scaled.
		/// </summary>
		public event QuarevelEvents.ControlScaledHandler ControlScaled;

		public ScaleAwarePanel() {
			InitializeComponent();
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}


		/// <summary>
		/// Called when the control's size and or position are changed.
		/// </summary>
		/// <param name="x">The calculated new x location.</param>
		/// <param name="y">The calculated new y location.</param>
		/// <param name="width">The calculated new width.</param>
		/// <param name="height">The calculated new height.</param>
		/// <param name="specified">Value returned from CalculateBounds.</param>
		protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified) {
			float wRatio = 1;
			float hRatio = 1;

			// A zero size would divide by zero, and resizing in the designer raises no event.
			if(this.Width != 0 && this.Height != 0 && !this.DesignMode) {

				// this.Width is still the old size here, e.g. 200 to 300 px gives 1.5.
				wRatio = (float)width / this.Width;
				hRatio = (float)height / this.Height;

				// Either ratio must differ from 1. A move alone raises nothing; a 200×100 to 300×100
				// resize (ratios 1.5 and 1) raises it.
				if(Math.Abs(1.0-wRatio)>0.0001 || Math.Abs(1.0-hRatio)>0.0001) {
					// Notify other controls
					OnControlScaled(new ControlScaledEventArgs(wRatio, hRatio));
				}
			}

			// The event fires before this call, so handlers still see the old bounds.
			base.SetBoundsCore(x, y, width, height, specified);
		}


		/// <summary>
		/// Notifies other controls that a scaling occurred.
		/// </summary>
		protected void OnControlScaled(ControlScaledEventArgs args) {
			if(ControlScaled != null)
				ControlScaled(this, args);
		}


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
		}
		#endregion

	}
}
