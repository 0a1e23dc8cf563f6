using System;

namespace GarroLio
{
	/// <summary>
	/// Argument type carrying a slider value.
	/// </summary>
	public class SliderArgs : EventArgs
	{
		float val;
		public float SliderValue
		{
			get { return val;	}
		}
		
		public SliderArgs (float initialValue ){
			val = initialValue;
			
		}	
	}
	
	public class SelectedPointArgs: EventArgs{
		private int x;
		private int y;
		
		public int X{
			get{return x;}
		}
		
		public int Y{
			get{return y;}
		}
		
		public SelectedPointArgs( int x, int y	){
			
			// Coordinates are stored as given, without range checks.
			this.x = x;
			this.y= y;
		}
	}
	
	/// <summary>
	/// Argument type for the ControlScaled event.
	/// </summary>
	public class ControlScaledEventArgs : EventArgs
	{
		private float scaleX;
		private float scaleY;

		/// <summary>
		/// The property controlling access to the <see cref="scaleX"/> field.
		/// </summary>
		public float ScaleX
		{
			get { return scaleX; }
		}
	
		/// <summary>
		/// The property controlling access to the <see cref="scaleY"/> field.
		/// </summary>
		public float ScaleY
		{
			get { return scaleY; }
		}
	
		/// <summary>
		/// Standard constructor for the <see cref="ControlScaledEventArgs"/> class.
		/// </summary>
		/// <param name="scaleX">The horizontal scale factor</param>
		/// <param name="scaleY">The vertical scale factor</param>
		public ControlScaledEventArgs(float scaleX, float scaleY)
		{
			// Factors are stored unchecked; 1 means no change on that axis.
			this.scaleX = scaleX;
			this.scaleY = scaleY;
		}
	}

	/// <summary>
	/// Arguments for the ImageSizeChanges event.
	/// </summary>
	public class ImageSizeChangedEventArgs : EventArgs
	{
		/// <summary>
		/// This is used to give the preview size type.
		/// </summary>
		private EToneMappingPreviewSizeType sizeType;

		/// <summary>
		/// This is used to give the zoom factor for preview.
		/// </summary>
		private float factor;
	
		/// <summary>
		/// When size to it, keep the passed size.
		/// </summary>
		private System.Drawing.Size sizeToFit;

		/// <summary>
		/// Standard constructor
		/// </summary>
		/// <param name="sizeType">The requested size type</param>
		/// <param name="factor">The new factor</param>
		public ImageSizeChangedEventArgs(EToneMappingPreviewSizeType sizeType, float factor)
		{
			this.sizeType = sizeType;
			this.factor = factor;
			// The zero size here is what makes IsSizeToFit return false for this constructor.
			this.sizeToFit = new System.Drawing.Size(0, 0);
		}

		/// <summary>
		/// New Constructor allows you to specify size-to-fit.
		/// </summary>
		/// <param name="sizeToFit">The max size to fit into</param>
		public ImageSizeChangedEventArgs(System.Drawing.Size sizeToFit)
		{
			// This constructor leaves sizeType at its enum default and factor at 0, so readers
			// should check IsSizeToFit before using them.
			this.sizeToFit = sizeToFit;
		}

		public bool IsSizeToFit
		{ 
			// Size-to-fit is signalled only by a non-zero size, so passing a 0 by 0 size reads as
			// "not size to fit".
			get { return this.SizeToFit != new System.Drawing.Size(0, 0);} 
		}

		/// <summary>
		/// The property controlling access to the <see cref="sizeType"/> field.
		/// </summary>
		public EToneMappingPreviewSizeType SizeType
		{
			get { return sizeType; }
			set { sizeType = value; }
		}

		/// <summary>
		/// The property controlling access to the <see cref="factor"/> field.
		/// </summary>
		public float Factor
		{
			get { return factor; }
			set { factor = value; }
		}

		/// <summary>
		/// The property controlling access to the <see cref="sizeToFit"/> field.
		/// </summary>
		public System.Drawing.Size SizeToFit
		{
			get { return sizeToFit; }
		}
	}
}
