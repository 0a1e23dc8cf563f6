/*
 * Holds one browsed image and builds two reduced copies of it: a calculation thumbnail of at most
 * 160x120 and a display thumbnail sized to ThumbnailSize and exposed as a Bitmap. LoadThumbnail
 * does all the work and chooses its path by bit depth. 32-bit HDR sources get a natively extracted
 * preview that ApplyGammaToHdr maps to 8 bits. Other sources use the embedded EXIF thumbnail or
 * fall back to the full pixel buffer. At the end it sets ThumbnailLoaded and raises
 * ThumbnailWasLoaded; LoadThumbnailAsync runs the same method on a thread-pool thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GarroLio;
using Quarevel.Utils;

namespace AldeFen
{
    public class ImageBrowserElement
    {
        /// <summary>
        /// dispThumb and calcThumb stay null until LoadThumbnail runs; previewImage is only set
        /// from outside.
        /// </summary>
        private PhotoImage srcImage,
                             dispThumb,
                             calcThumb,
                             previewImage;

        private Bitmap dispThumbImage;
        /// <summary>
        /// Bounding box for the calculation thumbnail; larger images are shrunk proportionally to
        /// fit it.
        /// </summary>
        readonly Size thumbCalcSize = new Size(160, 120);
        Size thumbSize;

        /// <summary>
        /// Set only at the end of LoadThumbnail, before the event fires, so handlers already see
        /// ThumbnailLoaded as true.
        /// </summary>
        private bool thumbLoaded = false;

        public bool ThumbnailLoaded
        {
            get { return thumbLoaded; }
        }
        
        public event EventHandler ThumbnailWasLoaded;

        /// <summary>
        /// Size of the thumbnail when displayed
        /// </summary>
        public Size ThumbnailSize
        {
            get { return thumbSize; }
            // Unlike the constructor, the setter stores the size as given, without fitting it to
            // the source proportions.
            set { thumbSize = value; }
        }

        public Bitmap ThumbnailBitmap
        {
            get { return dispThumbImage; }
        }

        /// <summary>
        /// Gets the original image
        /// </summary>
        public PhotoImage InputImage
        {
            get { return srcImage; }
        }

        public PhotoImage PreviewImage
        {
            get { return previewImage; }
            set { previewImage = value; }
        }

        /// <summary>
        /// Gets the thumbnail used for alignment computations
        /// </summary>
        public PhotoImage CalculationImage
        {
            get { return calcThumb; }
        }

        /// <summary>
        /// Gets the thumbnail used for display
        /// </summary>
        public PhotoImage DisplayThumbnail
        {
            get { return dispThumb; }
        }

        /// <summary>
        /// Raises the event with null EventArgs on whichever thread ran LoadThumbnail.
        /// </summary>
        private void FireThumbnailLoaded()
        {
            if (ThumbnailWasLoaded != null)
                ThumbnailWasLoaded(this, null);
        }

        /// <summary>
        /// Create ImageBrowserElement from a PhotoImage and a size
        /// </summary>
        public ImageBrowserElement(PhotoImage srcImage, Size thumbSize)
        {
            if (srcImage == null)
                throw new NullReferenceException("Cannot contruct ImageBrowserElement with null PhotoImage");

            this.srcImage = srcImage;
            // The requested display size is fitted to the source proportions once, here.
            this.thumbSize = GetProportionalSize(this.srcImage.Size, thumbSize);
        }

        /// <summary>
        /// Picks the bounding dimension by orientation: a landscape source is scaled by
        /// fitSize.Width, a portrait or square one by fitSize.Height. A 4000x3000 image fitted into
        /// 160x120 is therefore sized from 160.
        /// </summary>
        public static Size GetProportionalSize(Size originalSize, Size fitSize)
        {
            if (originalSize.Width > originalSize.Height)
                return QuarevelLib.GetProportionalSize(originalSize, fitSize.Width);
            else
                return QuarevelLib.GetProportionalSize(originalSize, fitSize.Height);
        }

        /// <summary>
        /// Apply gamma function to PhotoImage containing a 32-bit float HDR, returing a
        /// new PhotoImage containing the gamma'ed LDR (8-bit unsigned int)
        /// </summary>
        /// <param name="hdrImage"></param>
        /// <returns></returns>
        public static unsafe PhotoImage ApplyGammaToHdr(PhotoImage hdrImage)
        {
            // The output buffer uses the source row stride and height, with three bytes per output
            // pixel.
            byte[] ldrBuff = new byte[hdrImage.RowStride * hdrImage.Height];

            PhotoImage ldrImage = new PhotoImage(hdrImage.Width, hdrImage.Height,
                3, 8, EImageFormatType.IMAGE_TYPE_LDR, EPhotoImageType.INPUTIMAGE);

            // Padding bytes after the pixels of each output row, which pDest skips at the end of
            // every row.
            int extra_bytes = hdrImage.RowStride - hdrImage.Width * hdrImage.SamplesPerPixel;

            fixed (byte* pDestBuffer = ldrBuff, pSrcBuffer = hdrImage.ImageBuffer)
            {
                byte* pDest = pDestBuffer;

                float[] exp_lut = new float[256];
                fixed (float* pExplut = exp_lut)
                {

                    // Each source row is planar: Width red bytes, then Width green, Width blue and
                    // Width shared exponent bytes. These offsets reach the same x in each plane.
                    int offset1 = hdrImage.Width,
                        offset2 = hdrImage.Width * 2,
                        offset3 = hdrImage.Width * 3;

                    // Fills the 256-entry table that maps an exponent byte to a scale factor.
                    InteropPM.GetExpLut(pExplut); 

                    float fMax = 1.0f;

                    float fGamma = 0.45f,
                          ftemp_contrast = 1.0f,
                          fLuminanceSaturation = 0.5f;

                    float fContrast = ((100.0f - ftemp_contrast) / 100.0f);
                    // With a contrast setting of 1 this gives 0.99 / e^0.5, about 0.60, which
                    // scales every lit pixel.
                    fMax = fContrast / (float)Math.Exp((double)fLuminanceSaturation);

                    int iSrcOffset = 0;
                    for (int y = 0; y < hdrImage.Height; y++)
                    {
                        for (int x = 0; x < hdrImage.Width; x++)
                        {
                            int iExpLutIndex = pSrcBuffer[iSrcOffset + offset3];

                            // An exponent byte of 0 marks a black pixel, so its three channels are
                            // written as zero without a table lookup.
                            if (iExpLutIndex == 0)
                            {
                                *pDest = *(pDest + 1) = *(pDest + 2) = 0;
                            }
                            else
                            {
                                // Each channel becomes 256 * (mantissa * scale)^0.45, clamped to
                                // 0..255. A product of 0.5 gives 256 * 0.732, stored as 187, and a
                                // product of 1 gives 256, clamped to 255. Bytes are written in
                                // blue, green, red order.
                                float fLuminanceFirstOperator = exp_lut[iExpLutIndex] * fMax;

                                // R channel
                                float fChannelGammaValue =
                                     256.0f * (float)Math.Pow((double)(pSrcBuffer[iSrcOffset] *
                                         fLuminanceFirstOperator), (double)fGamma);
                                if (fChannelGammaValue > 255) fChannelGammaValue = 255;
                                if (fChannelGammaValue < 0) fChannelGammaValue = 0;
                                *(pDest + 2) = (byte)fChannelGammaValue;

                                // G channel
                                fChannelGammaValue =
                                     256.0f * (float)Math.Pow((double)(pSrcBuffer[iSrcOffset + offset1] *
                                         fLuminanceFirstOperator), (double)fGamma);
                                if (fChannelGammaValue > 255) fChannelGammaValue = 255;
                                if (fChannelGammaValue < 0) fChannelGammaValue = 0;
                                *(pDest + 1) = (byte)fChannelGammaValue;

                                // B channel
                                fChannelGammaValue =
                                     256.0f * (float)Math.Pow((double)(pSrcBuffer[iSrcOffset + offset2] *
                                         fLuminanceFirstOperator), (double)fGamma);
                                if (fChannelGammaValue > 255) fChannelGammaValue = 255;
                                if (fChannelGammaValue < 0) fChannelGammaValue = 0;
                                *pDest = (byte)fChannelGammaValue;
                            }

                            iSrcOffset++;
                            pDest += 3;
                        }
                        pDest += extra_bytes;
                        // iSrcOffset has moved Width bytes through the red plane; adding three
                        // more widths skips the green, blue and exponent planes. With Width 100,
                        // row 0 ends at 100 and row 1 starts at 400.
                        iSrcOffset += offset3;
                    }
                }
            }

            // Only the buffer is attached here; ldrImage was already created as 3 samples of 8
            // bits in LDR format.
            ldrImage.ImageBuffer = ldrBuff;

            return ldrImage;
        }

        /// <summary>
        /// Must run before CalculationImage, DisplayThumbnail or ThumbnailBitmap return anything
        /// but null.
        /// </summary>
        public unsafe void LoadThumbnail()
        {
            PhotoImage calcBrowsePhoto = null, returnBrowserPhoto = null;
            bool turnRaw = false;

            // Calculation size fitted into 160x120, which the 32-bit path uses for native preview
            // extraction.
            Size newSize = GetProportionalSize(srcImage.Size, thumbCalcSize);

            if (srcImage.BitsPerSample == 32)
            {
                // calcBrowsePhoto is built from srcImage and is then given the preview's size and
                // buffer below.
                calcBrowsePhoto = new PhotoImage(srcImage);

                if (!srcImage.HasBuffer)
                    srcImage.LoadBuffer();

                // Four bytes per pixel at the reduced size receive the extracted preview.
                byte[] tmpBuffer = new byte[newSize.Width * newSize.Height * 4];

                int res;
                fixed (byte* pSrcImage = srcImage.ImageBuffer,
                             pDestImage = tmpBuffer
                    )
                {
                    res = InteropPM.Extract_Preview((int)srcImage.DocumentType,  srcImage.Width, srcImage.Height,
                        srcImage.SamplesPerPixel,
                        srcImage.RowStride,
                        QuarevelLib.CalcRowStride(newSize.Width, srcImage.SamplesPerPixel),
                        newSize.Width, newSize.Height,
                        pSrcImage, pDestImage);
                }

                calcBrowsePhoto.Size = newSize;

                calcBrowsePhoto.ImageBuffer = tmpBuffer;

                // RemoveBuffer is called once the preview exists, since only the reduced copy is
                // used afterwards.
                srcImage.RemoveBuffer();

                // The pre-gamma preview is kept for calculations, while the gamma-mapped LDR copy
                // below goes on toward display.
                returnBrowserPhoto = calcBrowsePhoto;

                calcBrowsePhoto = ApplyGammaToHdr(calcBrowsePhoto);
            }
            else
            {
                // extract thumbnail from EXIF data

                calcBrowsePhoto = srcImage.GetThumbnailImage();
                // turnRaw records that an embedded EXIF thumbnail was used; only that case is
                // rotated below.
                turnRaw = calcBrowsePhoto != null;

                if (calcBrowsePhoto == null)
                {
                    // not found -- calc thumbnail from bits of src image

                    // Loading turns a RAW buffer upright and swaps the size, so the copy takes the size after it.
                    if (!srcImage.HasBuffer)
                        srcImage.LoadBuffer();

                    // Built after LoadBuffer, as the comment above requires. The copy then takes
                    // over the pixel buffer, and srcImage's reference is cleared, so only the copy
                    // holds the full-size pixels.
                    calcBrowsePhoto = new PhotoImage(srcImage);
    
                    calcBrowsePhoto.ImageBuffer = srcImage.ImageBuffer;

                    srcImage.ImageBuffer = null;
    
                    // 16-bit sources are reduced to 8 bits before resizing and display.
                    if (calcBrowsePhoto.BitsPerSample == 16)
                        calcBrowsePhoto.ReduceBitDepth(false, 8);
                }
            }

            // Only shrinks: an image already within 160x120 in both dimensions keeps its size.
            if (calcBrowsePhoto.Size != thumbCalcSize &&
                    (calcBrowsePhoto.Width > thumbCalcSize.Width ||
                        calcBrowsePhoto.Height > thumbCalcSize.Height))
                    calcBrowsePhoto.Resize(GetProportionalSize(calcBrowsePhoto.Size, 
                        thumbCalcSize ));

            // Flip values 5 and 6 rotate RAW EXIF thumbnails by 270 and 90 degrees. The width and
            // height are swapped only when rotation returns a buffer.
            if (turnRaw && srcImage.IsRaw && (srcImage.Flip == 5 || srcImage.Flip == 6))
            {
                // Defaults to 90 degrees, the angle used for flip value 6.
                int degs = 90;

                if (srcImage.Flip == 5)
                    degs = 270;


                byte[] ldrBuff = InteropWrapper.GetRotatedLdr(calcBrowsePhoto, degs);
                if (ldrBuff != null)
                {
                    int tmp = calcBrowsePhoto.Width;
                    calcBrowsePhoto.Width = calcBrowsePhoto.Height;
                    calcBrowsePhoto.Height = tmp;

                    calcBrowsePhoto.ImageBuffer = ldrBuff;
                }
            }

            // The thumbnail carries the source's EXIF and ICC profile data.
            calcBrowsePhoto.ExifBuffer = srcImage.ExifBuffer;
            calcBrowsePhoto.IccProfile = srcImage.IccProfile;
            calcBrowsePhoto.ProfileLen = srcImage.ProfileLen;


            // The display version is resized to thumbSize on its own and takes its pixels from
            // GetImageBufferCopy, not from calcBrowsePhoto's buffer reference.
            PhotoImage browserPhoto = new PhotoImage(calcBrowsePhoto);

            browserPhoto.ImageBuffer = calcBrowsePhoto.GetImageBufferCopy();
            browserPhoto.ExifBuffer = calcBrowsePhoto.ExifBuffer;
            browserPhoto.IccProfile = calcBrowsePhoto.IccProfile;
            browserPhoto.ProfileLen = calcBrowsePhoto.ProfileLen;

            browserPhoto.ResizeQuickly(thumbSize);

            dispThumbImage = browserPhoto.GetAsBitmap();

            // For 32-bit sources calcThumb is the pre-gamma preview; otherwise it is the processed
            // calcBrowsePhoto.
            calcThumb = (returnBrowserPhoto != null ? returnBrowserPhoto : calcBrowsePhoto);

            dispThumb = browserPhoto;

            thumbLoaded = true;

            FireThumbnailLoaded();
        }

        public void LoadThumbnailAsync()
        {
            // BeginInvoke runs LoadThumbnail on a thread-pool thread and returns at once.
            // ThumbnailWasLoaded is therefore raised off the calling thread, and handlers that
            // touch controls must marshal back to the UI thread.
            MethodInvoker miLoadThumb = new MethodInvoker(this.LoadThumbnail);
            miLoadThumb.BeginInvoke(null, null);
        }

    }
}
