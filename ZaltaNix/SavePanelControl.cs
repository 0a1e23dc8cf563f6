using System.Drawing;
using System.Windows.Forms;

namespace ZaltaNix
{
	/// <summary>
	/// Panel added to the save dialog: the "open with" choice and, when big, the "save settings
	/// with image" check box under it. Both write their state to RegistryAccess.
	/// </summary>
	public class SavePanelControl : System.Windows.Forms.UserControl
	{
		private ExportControl exportControl;
		private SaveSettingsControl saveSettingsControl;

		/// <summary>
		/// With withSaveSettings the panel also holds the SaveSettingsControl and is big.
		/// </summary>
		public SavePanelControl(bool withSaveSettings)
		{
			exportControl = new ExportControl();
			Controls.Add(exportControl);
			Height = exportControl.Bottom;

			if (withSaveSettings)
			{
				saveSettingsControl = new SaveSettingsControl();
				saveSettingsControl.Top = exportControl.Bottom + 4;
				Controls.Add(saveSettingsControl);
				Height = saveSettingsControl.Bottom;
			}
		}

		public bool IsBig
		{
			get { return saveSettingsControl != null; }
		}

		/// <summary>
		/// The program chosen in the ExportControl (see ExportControl.ExportProgram).
		/// </summary>
		public string ExportProgram
		{
			get { return exportControl.ExportProgram; }
		}

		/// <summary>
		/// The panel's left edge is at favoritesRect.Left (both rectangles in dialog client
		/// coordinates): the programs combo goes under the file type combo, with its width.
		/// </summary>
		public void LayoutExportControlElements(Rectangle favoritesRect, Rectangle fileTypeComboRect)
		{
			Control combo = exportControl.Controls["cbxPrograms"];
			combo.SetBounds(fileTypeComboRect.Left - favoritesRect.Left, combo.Top, fileTypeComboRect.Width, combo.Height);
			exportControl.Width = combo.Right;
			Width = combo.Right;
		}
	}
}
