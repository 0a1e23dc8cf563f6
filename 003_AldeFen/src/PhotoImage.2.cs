using System.Drawing.Imaging;
using System.Windows.Forms;
using AldeFen;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;

namespace AldeFen
{
	#region Declarations
	#region Delegates
	public delegate void MessageProgress(object o, ProgressEventArgs e);
	#endregion
	#region Enumerated Types
	/// <summary>
	/// Kind of photo image; the order sets each member's underlying value.
	/// </summary>
	public enum PhotoType
	{
		Normal,
		Average,
		AverageManaged,
		AverageManaged2,
		HighlightShadowsAuto
	}
	#endregion
	#endregion
}
