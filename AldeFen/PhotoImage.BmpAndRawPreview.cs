/*
 * Fills a PhotoImage's pixel buffer from a BMP file and decodes raw files at preview size through
 * InteropPM. A BMP is decoded into 24-bit rows. For a batch, the rows are packed tightly and
 * converted from BGR to RGB. Otherwise each row keeps the RowStride layout. The result goes into
 * one slot of the shared GlobalImageBuffer when GlobalIndex is set, or into the instance's own
 * ImageBuffer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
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

	public partial class PhotoImage
	{
		/// <summary>
		/// Loads a BMP file: BGR rows padded to four bytes, or flat RGB rows for a batch.
		/// </summary>
		private void ImportFromBmp(bool isBatch)
		{
			byte[] buf = new byte[GetImageBufferSize(isBatch)];
			// Batch rows are packed at Width*3 bytes, so a 5-pixel-wide image uses 15 bytes per
			// row. Non-batch rows start every RowStride bytes.
			int rowOut = isBatch ? Width * 3 : RowStride;

			using (Bitmap bmp = new Bitmap(new MemoryStream(File.ReadAllBytes(FileName))))
			{
				// The locked rectangle uses this object's Width and Height, so they must not
				// exceed the bitmap's own size.
				BitmapData data = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
				// Each row is copied on its own because the bitmap's Stride can include padding.
				// Only Width*3 bytes of each row are taken.
				for (int y = 0; y < Height; y++)
					Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), buf, y * rowOut, Width * 3);
				bmp.UnlockBits(data);
			}

			// GDI+ 24bpp data is stored blue first, so swapping the first and third byte of each
			// triplet gives RGB order for batch buffers.
			if (isBatch)
				for (int i = 0; i < buf.Length; i += 3)
				{
					byte b = buf[i];
					buf[i] = buf[i + 2];
					buf[i + 2] = b;
				}

			// Slot GlobalIndex starts at GlobalIndex times the bounded buffer size. For example,
			// index 2 with a bounded size of 1000 starts at byte 2000. The long arithmetic keeps
			// large offsets from overflowing int.
			if (GlobalIndex >= 0)
				Marshal.Copy(buf, 0, new IntPtr(GlobalImageBuffer.Address.ToInt64() + GlobalIndex * (long)GetBoundedImageBufferSize(isBatch)), buf.Length);
			else
				ImageBuffer = buf;
		}

		/// <summary>
		/// Decodes a raw file at preview size, in its sensor orientation (the caller turns vertical photos).
		/// </summary>
		private unsafe byte[] GetRawPreviewBuffer(int width, int height, int temperature, bool isVertical)
		{
			// For a vertical photo the requested width and height are swapped, so the buffer
			// matches the sensor's orientation.
			int w = isVertical ? height : width;
			int h = isVertical ? width : height;
			byte[] buf = new byte[QuarevelLib.CalcRowStride(w, SamplesPerPixel) * h];
			int[] position = new int[] { Width, Height, w, h, 0, 0, 0, 0, 0 };

			// Both arrays are pinned so the native reader gets stable pointers for the length of
			// the call.
			fixed (int* pos = position)
			fixed (byte* pBuf = buf)
			{
				InteropPM.ReadRawFile(FileName, 2, 0, temperature, pos, (IntPtr)pBuf);
			}
			return buf;
		}
	}
}
