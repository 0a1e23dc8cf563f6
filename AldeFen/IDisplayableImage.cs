/*
 * Contract for a view that shows a PhotoImage, zooms it, and maps mouse positions onto image
 * pixels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AldeFen
{
	public interface IDisplayableImage
	{
		event MouseEventHandler	ImageMouseMove;

		Point GetImagePoint(Point mousePoint);
		
		float ZoomFactor { get; set; }

		PhotoImage Photo { get; }

		void ZoomTo(float factor);
	}
}
