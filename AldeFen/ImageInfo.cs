/*
 * Wraps the integer array filled by the native image-info readers and exposes its slots as named
 * properties, with a few values kept in separate fields. The format given to the constructor
 * decides the layout: for Psd and Psb the samples-per-pixel and bits-per-sample slots are swapped,
 * and the constructor rewrites some slots per format. EXIF, GPS, IPTC and ICC buffers are attached
 * afterwards through setters, and the EXIF setter also builds the parsed ExifInfo.
 */
using System;

using GarroLio;

namespace AldeFen {
	public class ImageInfo : IDisposable {
		/// <summary>
		/// Inside the constructor the bare name infoStatus is the parameter, so reassigning it
		/// under Psd/Psb leaves the field alone.
		/// </summary>
		public ImageInfo(int[] infoBuffer, int infoStatus, EImageFormatType format, float[] rgbwCoords) {
			info = infoBuffer;
			this.infoStatus = infoStatus;
			imageFormat = format;
			RgbwCoords = rgbwCoords;
			// For Psd and Psb, slot 7 holds the data offset and the status goes into slot 10,
			// which Orientation reads; the later BitsPerSample = infoStatus then writes back the
			// value the slot already held.
			if (format == EImageFormatType.Psd || format == EImageFormatType.Psb) {
				dataOffset = info[7];
				info[10] = infoStatus;
				infoStatus = BitsPerSample;
			}
			// Radiance reads the file size from slot 2 before SamplesPerPixel overwrites that same
			// slot with 3; any other format stores the status value as its bits per sample.
			if (format == EImageFormatType.Radiance) {
				fileSize = info[2];
				SamplesPerPixel = 3;
				BitsPerSample = 32;
			}
			else
				BitsPerSample = infoStatus;
		}
		public int	Width {
			get { return info[0]; }
			set { info[0] = value; }
		}
		public int	Height {
			get { return info[1]; }
			set { info[1] = value; }
		}
		/// <summary>
		/// Psd and Psb keep samples per pixel in slot 3 and bits per sample in slot 2; every other
		/// format uses slot 2 and slot 3.
		/// </summary>
		private int	SppIndex {
			get { return imageFormat == EImageFormatType.Psd || imageFormat == EImageFormatType.Psb ? 3 : 2; }
		}
		private int	BpsIndex {
			get { return imageFormat == EImageFormatType.Psd || imageFormat == EImageFormatType.Psb ? 2 : 3; }
		}
		public int	SamplesPerPixel {
			get { return info[SppIndex]; }
			set { info[SppIndex] = value; }
		}
		public int	BitsPerSample {
			get { return info[BpsIndex]; }
			set { info[BpsIndex] = value; }
		}
		public int DataOffset {
			get { return dataOffset; }
			set { dataOffset = value; }
		}
		public int	XResolution {
			get { return info[4]; }
			set { info[4] = value; }
		}
		public int	YResolution {
			get { return info[5]; }
			set { info[5] = value; }
		}
		public int	Orientation {
			get { return info[10]; }
			set { info[10] = value; }
		}
		public int	Flip {
			get { return info[18]; }
			set { info[18] = value; }
		}
		public int	IccProfileLength {
			get { return info[6]; }
			set { info[6] = value; }
		}
		public int IptcLen {
			get { return iptcLen; }
			set { iptcLen = value; }
		}
		public bool IsCompressed {
			get { return (imageFormat == EImageFormatType.Tiff && infoStatus > 0 && info[7] == 8); }
		}
		public float[] RgbwCoords {
			get {
				return rgbwCoords;
			}
			set {
				rgbwCoords = value;
			}
		}
		
		public int[] ExifBuffer {
			get { return exifBuffer; }
			set {
				exifBuffer = value;
				exifInfo = new ExifInfo(exifBuffer);
			}
		}
		public ExifInfo ExifInfo {
			get { return this.exifInfo; }
 		}
		public int[]	GpsBuffer {
			get { return gpsBuffer; }
			set { gpsBuffer = value; }
		}
		public byte[] IccProfile {
			get { return iccProfile; }
			set { iccProfile = value; }
		}
		public byte[] IptcBuffer {
			get { return iptcBuffer; }
			set { iptcBuffer = value; }
		}
		public int FileSize {
			get { return fileSize; }
		}
		public int[] InfoBuffer {
			get { return info; }
			set { info = value; }
		}
		#region IDisposable implementation
		/// <summary>
		/// Drops the references to every buffer and forces a full collection, waiting for
		/// finalizers between two passes.
		/// </summary>
		public void Dispose() {
			info = null;
			exifBuffer = null;
			rgbwCoords = null;
			iptcBuffer = null;
			gpsBuffer = null;
			iccProfile = null;
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
		}
		#endregion
		#region Implementation data
		int[] info;
		float[] rgbwCoords;
		int[] exifBuffer = null;
		ExifInfo exifInfo = null;
		int[] gpsBuffer = null;
		int infoStatus;
		int iptcLen;
		byte[] iccProfile = null;
		byte[] iptcBuffer = null;
		int fileSize;
		EImageFormatType	imageFormat;
		int dataOffset;
		#endregion
	}
}
