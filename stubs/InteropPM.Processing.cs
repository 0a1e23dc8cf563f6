// Stands in for part of the maker's native imaging library behind InteropPM, which cannot be had: HDR generation
// support, tone mapping, exposure fusion, the mirror-ball remap and the licence calls, as short managed routines.
// Layouts assumed (HdrGenerator.ProcessPhoto builds on them):
// - Images buffer (stack): image i at i*w*h*spp*(bps/8) bytes, rows packed (w*spp samples), 16-bit little-endian,
//   channels in the loader's order (batch RGB; interactive BGR, which rgb2bgr=1 announces: the blends keep the order
//   and use the flag only for luminance weights). Alignment crops the stack in place to the size it writes back.
// - HDR pixels: RGBE, 4 bytes a pixel, row-planar: each row holds w bytes of R mantissas, then w of G, w of B and
//   w of exponents E (Proc.Px finds pixel (x, y)); value = mantissa*expLut[E], expLut[e] = 2^(e-136), E = 0 is black.
// - Exposures: GetEV turns 7 floats an image (EXIF slots 0-6) into n floats log2(t*ISO/N^2) in place, larger = brighter.
// - Curves (CamCurve, CalculateCurve): 1<<bps floats, curve[i] = linear value of code i in 0..1 = (i/(len-1))^gamma;
//   CalculateCurve returns gamma*1000 (0 = no estimate) and HdrGenerator.SetCurve keeps the gamma in curve[0].
// - ToneMapSimpleThreaded: adapt 0..1 (more = more contrast), exponent m (<= 0: from pixDim {min, max, average}),
//   factor = brightness -10..10, white/black = percent of pixels clipped, colorTemp -10..10, colorSaturation -10..10
//   (0 = unchanged).
// - ToneMapStep3Threaded: tmParam = ToneMappingSettings.GetParams() of Details Enhancer as ints, [3] and [4] times
//   20000, the others times 100; [16] = 0 takes the base radius from LightSmoothing [5] (0..4), else from Smoothing
//   [17] (-10..10); lumParam = pixDim or null; map = null or w*h floats of base log2 luminance; 8/16-bit input (by
//   docType) in BGR rows of CalcRowStride.
// - Outputs are BGR (RGB when isBatch) rows of rowStrideOut samples; histograms are 256 bins of output luminance.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GarroLio;

namespace AldeFen
{
	public static unsafe partial class InteropPM
	{
		#region HDR generation support

		public static int LoadImagesBufferFlat(int imageIndex, int imagesSize, byte* pSourceImage, byte* pImagesBuffer)
		{
			Buffer.MemoryCopy(pSourceImage, pImagesBuffer + (long)imageIndex * imagesSize, imagesSize, imagesSize);
			return 1;
		}

		public static int LoadImagesBufferFlat(int imageIndex, int imagesSize, byte[] sourceImage, PBuffer imagesBuffer)
		{
			fixed (byte* pSourceImage = sourceImage)
				return LoadImagesBufferFlat(imageIndex, imagesSize, pSourceImage, (byte*)imagesBuffer.Address);
		}

		/// <summary>Copies one image of rowStride samples a row into the stack, packing the rows.</summary>
		public static int LoadImagesBuffer(int imageIndex, int width, int height, int rowStride, int spp, int bps, byte* pSourceImage, byte* pImagesBuffer)
		{
			int bytes = bps / 8;
			long row = (long)width * spp * bytes;
			byte* dst = pImagesBuffer + imageIndex * row * height;
			for (int y = 0; y < height; y++)
				Buffer.MemoryCopy(pSourceImage + (long)y * rowStride * bytes, dst + y * row, row, row);
			return 1;
		}

		public static int LoadImagesBuffer(int imageIndex, int width, int height, int rowStride, int spp, int bps, byte[] sourceImage, PBuffer imagesBuffer)
		{
			fixed (byte* pSourceImage = sourceImage)
				return LoadImagesBuffer(imageIndex, width, height, rowStride, spp, bps, pSourceImage, (byte*)imagesBuffer.Address);
		}

		/// <summary>In place: 7 EXIF floats an image become one log2(t*ISO/N^2) each in the first nbImages floats.</summary>
		public static void GetEV(int nbImages, float* exifBuffer)
		{
			float[] ev = new float[nbImages];
			for (int i = 0; i < nbImages; i++)
			{
				float* e = exifBuffer + i * 7;
				double t = e[1] != 0 ? e[0] / e[1] : 0, n = e[3] != 0 && e[2] != 0 ? e[2] / e[3] : 1, iso = e[5] > 0 ? e[5] : 100;
				ev[i] = t > 0 ? (float)Math.Log(t * iso / (n * n), 2.0) : 0f;
			}
			for (int i = 0; i < nbImages; i++) exifBuffer[i] = ev[i];
		}

		/// <summary>Without EXIF: EVs spaced by evSpacing in the order of the images' average levels, or from the averages.</summary>
		public static void GuessEV(int isThumbnail, int nbImages, float evSpacing, int* average, float* exifBuffer)
		{
			float[] avg = new float[nbImages];
			for (int i = 0; i < nbImages; i++) avg[i] = Math.Max(1, average[i]);
			int[] order = Proc.SortOrder(avg);
			float mid = avg[order[nbImages / 2]];
			for (int r = 0; r < nbImages; r++)
				exifBuffer[order[r]] = evSpacing > 0 ? (r - (nbImages - 1) / 2f) * evSpacing : 2.2f * (float)Math.Log(avg[order[r]] / mid, 2.0);
		}

		/// <summary>Estimates the response gamma from pixel pairs of differently exposed images: b^g = 2^(ev_j - ev_i) a^g.</summary>
		public static int CalculateCurve(int nbImages, int width, int height, int bps, int spp, float* pDeltaT, byte* pImagesBuffer, float* pCurve)
		{
			int bytes = bps / 8, len = 1 << bps;
			long size = (long)width * height * spp;
			float max = len - 1;
			int step = Math.Max(1, (int)Math.Sqrt((double)width * height / 20000));
			List<float> est = new List<float>();
			for (int i = 0; i < nbImages; i++)
				for (int j = i + 1; j < nbImages; j++)
				{
					double stops = pDeltaT[j] - pDeltaT[i];
					if (Math.Abs(stops) < 0.3) continue;
					for (int y = 0; y < height; y += step)
						for (int x = 0; x < width; x += step)
						{
							long o = ((long)y * width + x) * spp;
							float a = 0f, b = 0f;
							for (int c = 0; c < spp; c++)
							{
								a += Proc.Read(pImagesBuffer, i * size + o + c, bytes);
								b += Proc.Read(pImagesBuffer, j * size + o + c, bytes);
							}
							a /= spp * max; b /= spp * max;
							if (a < 0.05f || a > 0.9f || b < 0.05f || b > 0.9f || Math.Abs(Math.Log(b / a)) < 0.05) continue;
							double g = stops * Math.Log(2.0) / Math.Log(b / a);
							if (g > 0) est.Add((float)g);
						}
				}
			if (est.Count < 50) return 0;
			est.Sort();
			float gamma = Math.Max(1f, Math.Min(3f, est[est.Count / 2]));
			for (int k = 0; k < len; k++) pCurve[k] = (float)Math.Pow(k / max, gamma);
			return (int)(gamma * 1000);
		}

		public static int CalculateCurve(int nbImages, int width, int height, int bps, int spp, float[] deltaT, PBuffer imagesBuffer, float[] curve)
		{
			fixed (float* pDeltaT = deltaT, pCurve = curve)
				return CalculateCurve(nbImages, width, height, bps, spp, pDeltaT, (byte*)imagesBuffer.Address, pCurve);
		}

		/// <summary>Default response: linear, or gamma 2.2.</summary>
		public static void CamCurve(int isLinear, int length, float* pCamCurve)
		{
			double gamma = isLinear == 1 ? 1.0 : 2.2;
			for (int i = 0; i < length; i++) pCamCurve[i] = (float)Math.Pow(i / (double)(length - 1), gamma);
		}

		public static int tr_align(int nbImages, int width, int height, int spp, int bps, int[] translations, PBuffer imagesBuffer)
		{
			return Proc.Align(nbImages, width, height, spp, bps, translations, (byte*)imagesBuffer.Address, Math.Max(width, height) / 10, null);
		}

		/// <summary>Translation only (no rotation search); progress after each image, cancel stops with -1.</summary>
		public static int rt_align(int nbProc, int shiftMaxX, int shiftMaxY, int nbImages, int width, int height, int spp, int bps, int[] translations, PBuffer imagesBuffer, QuarevelCallbacks.ProgressCallback callback)
		{
			return Proc.Align(nbImages, width, height, spp, bps, translations, (byte*)imagesBuffer.Address, Math.Max(shiftMaxX, shiftMaxY), callback);
		}

		/// <summary>No chromatic-aberration correction: the image is copied to the output the caller copies back.</summary>
		public static int ca_correct(int w, int h, int bpr, int bps, byte* workBuff, byte* pBuffOut, int debugMode, IntPtr memptr)
		{
			Buffer.MemoryCopy(pBuffOut, (byte*)memptr, (long)bpr * h, (long)bpr * h);
			return 0;
		}

		/// <summary>Default noise parameters: [0] strength (0..1), the others unused.</summary>
		public static void NR_def(float* pnl)
		{
			for (int i = 0; i < 21; i++) pnl[i] = 0f;
			pnl[0] = 1f;
		}

		/// <summary>The blur needs no work area; a small one is asked for.</summary>
		public static int mem4denoise(int Width, int Height, int tile)
		{
			return 4 * tile;
		}

		/// <summary>32-bit (RGBE) noise reduction: the same blur on decoded values, written to pImageOut.</summary>
		public static int Denoise1(int denoisingType, int w, int h, int rowStride, int spp, int bps, byte[] imageBuff, PBuffer pImageOut)
		{
			float s = Proc.Clamp01(denoisingType / 100f);
			byte* dst = (byte*)pImageOut.Address;
			fixed (byte* src = imageBuff)
			{
				for (int y = 0; y < h; y++)
					for (int x = 0; x < w; x++)
					{
						float r = 0, g = 0, b = 0, cr, cg, cb;
						for (int j = -1; j <= 1; j++)
							for (int i = -1; i <= 1; i++)
							{
								int yy = Math.Max(0, Math.Min(h - 1, y + j)), xx = Math.Max(0, Math.Min(w - 1, x + i)), k = (2 - Math.Abs(i)) * (2 - Math.Abs(j));
								Io.GetHdr(src, w, xx, yy, out cr, out cg, out cb);
								r += k * cr; g += k * cg; b += k * cb;
							}
						Io.GetHdr(src, w, x, y, out cr, out cg, out cb);
						Io.SetHdr(dst, w, x, y, cr + s * (r / 16f - cr), cg + s * (g / 16f - cg), cb + s * (b / 16f - cb));
					}
			}
			return 1;
		}

		public static int Denoise2(int Width, int Height, int SamplesPerPixel, int RowStride, int BitsPerSample, int tile, int numberOfProcessorsToUse, float[] prm, PBuffer work, byte[] ImageBuffer, byte[] dstImage)
		{
			fixed (byte* src = ImageBuffer, dst = dstImage)
				Proc.BlurBlend(Width, Height, SamplesPerPixel, RowStride, BitsPerSample / 8, prm[0], src, dst);
			return 1;
		}

		public static int Denoise2(int w, int h, int spp, int rowStride, int bps, int tile, int nbProcessors, float[] noiseLevels, PBuffer pfilteredOutput, PBuffer buffer, int offset, PBuffer poutput)
		{
			Proc.BlurBlend(w, h, spp, rowStride, bps / 8, noiseLevels[0], (byte*)buffer.Address + offset, (byte*)poutput.Address);
			return 1;
		}

		/// <summary>Indices of the exposures in ascending order.</summary>
		public static int fClassementCroissant(int nbimgs, float* pexp, int* psrt)
		{
			float[] values = new float[nbimgs];
			for (int i = 0; i < nbimgs; i++) values[i] = pexp[i];
			int[] order = Proc.SortOrder(values);
			for (int i = 0; i < nbimgs; i++) psrt[i] = order[i];
			return 0;
		}

		/// <summary>Median of the pixel means of each image (images of rowStride*height samples), in sample units.</summary>
		public static void ImageMedian(int nbImages, int width, int height, int rowStride, int spp, int bps, byte* pImageBuf, int* pMedian)
		{
			int bytes = bps / 8;
			for (int n = 0; n < nbImages; n++)
			{
				int[] hist = new int[bytes == 2 ? 65536 : 256];
				long b = (long)n * rowStride * height;
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
					{
						float s = 0f;
						for (int c = 0; c < spp; c++) s += Proc.Read(pImageBuf, b + (long)y * rowStride + x * spp + c, bytes);
						hist[(int)(s / spp)]++;
					}
				int count = 0, m = 0;
				while (m < hist.Length - 1 && (count += hist[m]) < width * height / 2) m++;
				pMedian[n] = m;
			}
		}

		#endregion

		#region Tone mapping

		public static void GetExpLut(float* pExplut)
		{
			for (int e = 0; e < 256; e++) pExplut[e] = Io.expLut[e];
		}

		/// <summary>[0] number of levels, then width and height of each level (halved down to 16 pixels), [19] base radius.</summary>
		public static void tm_dim(int width, int height, int radInteger, int radTM, int* pDimPyram)
		{
			int n = 0;
			for (int lw = width, lh = height; n < 9 && lw >= 16 && lh >= 16; lw = (lw + 1) / 2, lh = (lh + 1) / 2, n++)
			{
				pDimPyram[1 + 2 * n] = lw;
				pDimPyram[2 + 2 * n] = lh;
			}
			pDimPyram[0] = n;
			pDimPyram[19] = radTM > 0 ? radTM : radInteger;
		}

		public static void tm_dim(int width, int height, float* p, int* pDimPyram)
		{
			tm_dim(width, height, 0, Proc.BaseRadius(width, height, p[16] == 0 ? p[5] / 4f : (p[17] + 10f) / 20f), pDimPyram);
		}

		/// <summary>Global photoreceptor curve V = C^m / (C^m + (f*Ia)^m) on rows idxProc of nbProc bands, where
		/// Ia = a*Lav + (1-a)*L, a = 0.2 + 0.8*adapt (adapt 1: one adaptation for the whole image, the most contrast),
		/// m = exponent (<= 0: from pixDim) and f = 2^(-factor/2) (a larger factor is brighter); black and white are
		/// stretched from a sample of the whole image.</summary>
		public static void ToneMapSimpleThreaded(int _isBatch, int _width, int _height, int _spp, int _rowStrideOut, float _adapt, float _exponent, float _factor, float _whiteValue, float _blackValue, int _colorTemp, int _colorSaturation, int _bpsOut, float* _pPixDim, float* _pExpLut, byte* _pInHdrImage, int* _pHistogram, byte* _pOutLdrImage, int _idxProc, int _nbProc)
		{
			int w = _width, h = _height, step = Math.Max(1, (int)Math.Sqrt((double)w * h / 40000));
			float lmin = _pPixDim != null ? _pPixDim[0] : 0f, lmax = _pPixDim != null ? _pPixDim[1] : 0f, lav = _pPixDim != null ? _pPixDim[2] : 0f;
			float r, g, b, a = 0.2f + 0.8f * Proc.Clamp01(_adapt), f = (float)Math.Pow(2.0, -_factor / 2.0);
			float kr = (float)Math.Pow(2.0, 0.03 * _colorTemp), kb = 1f / kr, sat = Math.Max(0f, 1f + _colorSaturation / 10f);
			if (lav <= 0f || lmax <= lmin)
			{
				double sum = 0; int n = 0; lmin = float.MaxValue; lmax = 0f;
				for (int y = 0; y < h; y += step)
					for (int x = 0; x < w; x += step, n++)
					{
						Io.GetHdr(_pInHdrImage, w, x, y, out r, out g, out b);
						float l = 0.2126f * r + 0.7152f * g + 0.0722f * b;
						sum += l; lmin = Math.Min(lmin, l); lmax = Math.Max(lmax, l);
					}
				lav = (float)(sum / Math.Max(1, n));
			}
			float m = _exponent;
			if (m <= 0f)
			{
				double lo = Math.Log(Math.Max(lmin, 1e-6f)), hi = Math.Log(Math.Max(lmax, 1e-5f)), av = Math.Log(Math.Max(lav, 1e-6f));
				double k = hi > lo ? Math.Max(0.0, Math.Min(1.0, (hi - av) / (hi - lo))) : 0.5;
				m = (float)(0.3 + 0.7 * Math.Pow(k, 1.4));
			}
			Func<int, int, float[], float> curve = (x, y, rgb) =>
			{
				Io.GetHdr(_pInHdrImage, w, x, y, out rgb[0], out rgb[1], out rgb[2]);
				rgb[0] *= kr; rgb[2] *= kb;
				float l = 0.2126f * rgb[0] + 0.7152f * rgb[1] + 0.0722f * rgb[2];
				float s = (float)Math.Pow(Math.Max(f * (a * lav + (1 - a) * l), 1e-12f), m);
				for (int c = 0; c < 3; c++)
				{
					float cm = (float)Math.Pow(rgb[c], m);
					rgb[c] = cm / (cm + s);
				}
				l = 0.299f * rgb[0] + 0.587f * rgb[1] + 0.114f * rgb[2];
				for (int c = 0; c < 3; c++) rgb[c] = l + sat * (rgb[c] - l);
				return l;
			};
			float[] px = new float[3];
			List<float> samples = new List<float>();
			for (int y = 0; y < h; y += step)
				for (int x = 0; x < w; x += step)
					samples.Add(curve(x, y, px));
			samples.Sort();
			float black = Proc.Percentile(samples, _blackValue), white = Proc.Percentile(samples, 100f - _whiteValue);
			if (white <= black) white = black + 1e-3f;
			int bytes = _bpsOut / 8;
			int[] hist = new int[256];
			for (int y = h * _idxProc / _nbProc; y < h * (_idxProc + 1) / _nbProc; y++)
				for (int x = 0; x < w; x++)
				{
					curve(x, y, px);
					Proc.PutPixel(_pOutLdrImage, (long)y * _rowStrideOut + x * _spp, _spp, bytes, _isBatch != 0,
						(px[0] - black) / (white - black), (px[1] - black) / (white - black), (px[2] - black) / (white - black), hist);
				}
			Proc.AddHistogram(hist, _pHistogram);
		}

		/// <summary>Details Enhancer output step: log2 luminance split into a blurred base and detail; the base is
		/// compressed around the image's log average by strength and its darker part lifted by luminosity, detail
		/// scaled by micro-contrast; then white and black points, gamma, saturation and temperature; rows idxProc of
		/// nbProc bands; 8 or 16-bit BGR output.</summary>
		public static void ToneMapStep3Threaded(int _docType, int _width, int _height, int _spp, int _rowStrideOut, int* _pTMParam, int _ldrBits, float* _pLumParam, float* _pExpLut, float* _pCamCurve, byte* _pImageBuf, float* _pMap, int* _pHisto, byte* _pResLdrImage, int _idxProc, int _nbProc)
		{
			int w = _width, h = _height;
			float[] p = new float[20];
			for (int i = 0; i < 20; i++) p[i] = _pTMParam[i] / (i == 3 || i == 4 ? 20000f : 100f);
			float floor = (float)Math.Log(Math.Max(_pLumParam != null ? _pLumParam[0] : 0f, 1e-6f), 2.0);
			float comp = 1f - 0.85f * Proc.Clamp01(p[1] / 100f), lift = 0.3f * p[0], temp = (float)Math.Pow(2.0, 0.03 * p[12]);
			float detail = (float)Math.Pow(2.0, p[6] / 10.0) / (1f + p[7] / 10f), hiSmooth = p[9] / 100f, shSmooth = p[10] / 100f;
			float gamma = (float)Math.Pow(2.0, (50.0 - p[8]) / 50.0), sat = Math.Max(0f, p[2] / 50f);
			// the base: log2 luminance averaged on cells of a third of the radius, blurred over three cells
			int radius = Proc.BaseRadius(w, h, p[16] == 0 ? p[5] / 4f : (p[17] + 10f) / 20f), cell = Math.Max(1, radius / 3);
			int gw = (w + cell - 1) / cell, gh = (h + cell - 1) / cell, st = Math.Max(1, cell / 4);
			float[] grid = new float[gw * gh];
			float r, g, b;
			double logSum = 0;
			for (int gy = 0; gy < gh; gy++)
				for (int gx = 0; gx < gw; gx++)
				{
					float s = 0f; int n = 0;
					for (int y = gy * cell; y < Math.Min(h, (gy + 1) * cell); y += st)
						for (int x = gx * cell; x < Math.Min(w, (gx + 1) * cell); x += st, n++)
						{
							Proc.Decode(_docType, w, _spp, _pImageBuf, _pCamCurve, x, y, out r, out g, out b);
							s += Math.Max(floor, (float)Math.Log(0.2126f * r + 0.7152f * g + 0.0722f * b + 1e-12f, 2.0));
						}
					grid[gy * gw + gx] = s / n;
					logSum += s / n;
				}
			float anchor = (float)(logSum / grid.Length);
			Proc.BlurGrid(grid, gw, gh, 3, 2, p[15] != 0);
			float[] rgb = new float[3];
			Func<int, int, float> tone = (x, y) =>
			{
				Proc.Decode(_docType, w, _spp, _pImageBuf, _pCamCurve, x, y, out rgb[0], out rgb[1], out rgb[2]);
				rgb[0] *= temp; rgb[2] /= temp;
				float l = 0.2126f * rgb[0] + 0.7152f * rgb[1] + 0.0722f * rgb[2] + 1e-12f;
				float lg = Math.Max(floor, (float)Math.Log(l, 2.0));
				float bs = _pMap != null ? _pMap[(long)y * w + x] : Proc.Bilinear(grid, gw, gh, (x + 0.5f) / cell - 0.5f, (y + 0.5f) / cell - 0.5f);
				float t = Proc.Clamp01((bs - anchor) / 8f + 0.5f);
				float d = (lg - bs) * detail * (1f - hiSmooth * t) * (1f - shSmooth * (1f - t));
				float scale = 0.18f * (float)Math.Pow(2.0, comp * (bs - anchor) + d + lift * (1f - t)) / l;
				for (int c = 0; c < 3; c++) rgb[c] *= scale;
				return l * scale;
			};
			List<float> samples = new List<float>();
			int step = Math.Max(1, (int)Math.Sqrt((double)w * h / 40000));
			for (int y = 0; y < h; y += step)
				for (int x = 0; x < w; x += step)
					samples.Add(tone(x, y));
			samples.Sort();
			float black = Proc.Percentile(samples, p[4] + p[11] * 0.02f), white = Proc.Percentile(samples, 100f - p[3]);
			if (white <= black) white = black + 1e-3f;
			int[] hist = new int[256];
			for (int y = h * _idxProc / _nbProc; y < h * (_idxProc + 1) / _nbProc; y++)
				for (int x = 0; x < w; x++)
				{
					tone(x, y);
					for (int c = 0; c < 3; c++) rgb[c] = (float)Math.Pow(Proc.Clamp01((rgb[c] - black) / (white - black)), 1.0 / (2.2 * gamma));
					float l = 0.299f * rgb[0] + 0.587f * rgb[1] + 0.114f * rgb[2];
					float s = sat * (1f + 0.05f * p[13] * l + 0.05f * p[14] * (1f - l));
					Proc.PutPixel(_pResLdrImage, (long)y * _rowStrideOut + x * _spp, _spp, _ldrBits / 8, false,
						l + s * (rgb[0] - l), l + s * (rgb[1] - l), l + s * (rgb[2] - l), hist);
				}
			Proc.AddHistogram(hist, _pHisto);
		}

		/// <summary>Clip slider and parameter scales: value^power (the callers pass 1.58 and 1/1.58).</summary>
		public static int ParamToSlider(int val, double valPower)
		{
			return (int)Math.Round(Math.Pow(val, valPower));
		}

		public static float ParamToSlider(float val, double valPower)
		{
			return (float)Math.Pow(val, valPower);
		}

		public static int SliderToParam(int val, double valPower)
		{
			return (int)Math.Round(Math.Pow(val, valPower));
		}

		public static void Sharpen8Bits(float sharpenPercent, int width, int height, int rowStride, int samplesPerPixel, byte* pIn, byte* pOut)
		{
			Proc.Sharpen(sharpenPercent, width, height, rowStride, samplesPerPixel, 1, pIn, pOut);
		}

		public static void Sharpen16Bits(float sharpenPercent, int width, int height, int rowStride, int samplesPerPixel, byte* pIn, byte* pOut)
		{
			Proc.Sharpen(sharpenPercent, width, height, rowStride, samplesPerPixel, 2, pIn, pOut);
		}

		/// <summary>In place: v = (v - mid) * contrast + mid + brightness (in 8-bit levels).</summary>
		public static int ContrastBrightness(float contrast, int brightness, int BitsPerSample, int Width, int Height, int RowStride, int SamplesPerPixel, byte* pBuf)
		{
			int bytes = BitsPerSample / 8;
			for (int y = 0; y < Height; y++)
				for (long o = (long)y * RowStride, e = o + (long)Width * SamplesPerPixel; o < e; o++)
					Proc.Write(pBuf, o, bytes, (Proc.Read(pBuf, o, bytes) / (bytes == 2 ? 65535f : 255f) - 0.5f) * contrast + 0.5f + brightness / 255f);
			return 1;
		}

		/// <summary>RGB to XYZ matrix (row-major, 9 floats) from the chromaticities rx ry gx gy bx by wx wy in pRgbw[0..7].</summary>
		public static int GetRgbwToMatrix(float* pRgbw, float* pMatrix)
		{
			double[] pm = new double[9], inv = new double[9];
			for (int c = 0; c < 3; c++)
			{
				double x = pRgbw[2 * c], y = pRgbw[2 * c + 1];
				if (y <= 0) return 0;
				pm[c] = x / y; pm[3 + c] = 1; pm[6 + c] = (1 - x - y) / y;
			}
			if (pRgbw[7] <= 0 || !Proc.Invert3(pm, inv)) return 0;
			double wx = pRgbw[6] / pRgbw[7], wz = (1 - pRgbw[6] - pRgbw[7]) / pRgbw[7];
			for (int c = 0; c < 3; c++)
			{
				double s = inv[3 * c] * wx + inv[3 * c + 1] + inv[3 * c + 2] * wz;
				for (int r = 0; r < 3; r++) pMatrix[3 * r + c] = (float)(pm[3 * r + c] * s);
			}
			return 1;
		}

		/// <summary>[0] = 1 (use the matrix), [1..9] = input RGB to sRGB (XYZ to linear sRGB times pMatrix).</summary>
		public static int GetInToOutMatrix(float* pMatrix, float* pInToOut)
		{
			double[] xyzToSrgb = { 3.2406, -1.5372, -0.4986, -0.9689, 1.8758, 0.0415, 0.0557, -0.2040, 1.0570 };
			for (int r = 0; r < 3; r++)
				for (int c = 0; c < 3; c++)
				{
					double s = 0;
					for (int k = 0; k < 3; k++) s += xyzToSrgb[3 * r + k] * pMatrix[3 * k + c];
					pInToOut[1 + 3 * r + c] = (float)s;
				}
			pInToOut[0] = 1f;
			return 1;
		}

		#endregion

		#region Fusion

		public static int Average(int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bps, byte* pIn, byte* pOut)
		{
			return Proc.AverageCore(nbImages, w, h, outRowStride, spp, bps, bps, pIn, pOut);
		}

		public static int Average(int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer, byte[] mergedImage)
		{
			fixed (byte* pOut = mergedImage)
				return Proc.AverageCore(nbImages, w, h, outRowStride, spp, bpsIn, bpsOut, (byte*)imagesBuffer.Address, pOut);
		}

		/// <summary>Exposure fusion with the default weight; the scratch area is not needed.</summary>
		public static int HSAuto(int nbImages, int w, int h, int outRowStride, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer intermediateBuffer, PBuffer imagesBuffer, byte[] mergedImage)
		{
			fixed (byte* pOut = mergedImage)
				return Proc.Fuse(Proc.AllImages(nbImages), w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut, (byte*)imagesBuffer.Address, pOut, new Proc.FusionParams());
		}

		public static int HS2images(int nbImages, int indexImage1, int indexImage2, int w, int h, int rowOut, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer imagesBuffer, byte[] mergedImage)
		{
			int[] images = { Math.Max(0, Math.Min(nbImages - 1, indexImage1)), Math.Max(0, Math.Min(nbImages - 1, indexImage2)) };
			fixed (byte* pOut = mergedImage)
				return Proc.Fuse(images, w, h, rowOut, rgb2bgr, spp, bpsIn, bpsOut, (byte*)imagesBuffer.Address, pOut, new Proc.FusionParams());
		}

		public static void HSIntensive(int pas, int rMax, float sldCompression, float sldSat, int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer, byte[] mergedImage)
		{
			fixed (byte* pOut = mergedImage)
				Proc.Fuse(Proc.AllImages(nbImages), w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut, (byte*)imagesBuffer.Address, pOut, Proc.IntensiveParams(pas, rMax, sldCompression, sldSat));
		}

		public static int HSIntensive(int pas, int rMax, float sldCompression, float sldSat, int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, IntPtr imagesBuffer, byte* pOut)
		{
			return Proc.Fuse(Proc.AllImages(nbImages), w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut, (byte*)imagesBuffer, pOut, Proc.IntensiveParams(pas, rMax, sldCompression, sldSat));
		}

		/// <summary>Samples of a Gaussian pyramid of w x h, never less than (w + 3) * h so that a padded 16-bit image of
		/// any spp fits in the pyramLen * spp * 2 bytes the caller allocates.</summary>
		public static int pyram_len(int width, int height)
		{
			long len = 0;
			for (long lw = width, lh = height; lw > 0 && lh > 0; lw /= 2, lh /= 2) len += lw * lh;
			return (int)Math.Max(len, (long)(width + 3) * height);
		}

		/// <summary>Adjust fusion. adjustParam: [0] accentuation, [1] blending point, [3] saturation, [6] midtones
		/// (-10..10); [2] shadows, [4] white clip, [5] black clip (0..10). The stand-in works in memory, so the
		/// scratch files of OptimParams stay unused; nbProc sets the threads, is360 joins the left and right edges.</summary>
		public static int pm_fusion(InteropPMStructs.optim_param_struct OptimParams, float[] p1, float[] adjustParam, int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, int p11, int p12, int pyramLen, int is360, float p15, float[] p16, PBuffer imagesBuffer, int[] indexFixedExpo, byte[] ghostMask, byte[] p20, byte[] mergedImage)
		{
			Proc.FusionParams fp = new Proc.FusionParams();
			fp.Sigma = 0.2f * (float)Math.Pow(2.0, -adjustParam[0] / 10.0);
			fp.Local = Math.Max(0f, adjustParam[0]) / 20f;
			fp.Mid = 0.5f + 0.03f * adjustParam[1];
			fp.Shadows = 0.15f * adjustParam[2];
			fp.Saturation = Math.Max(0f, 1f + adjustParam[3] / 10f);
			fp.White = 1f - 0.01f * adjustParam[4];
			fp.Black = 0.01f * adjustParam[5];
			fp.Gamma = (float)Math.Pow(2.0, -adjustParam[6] / 10.0);
			fp.NbProc = OptimParams.nbProc;
			fp.Wrap = is360 == 1;
			fp.GhostMask = ghostMask;
			fp.FixedExpo = indexFixedExpo;
			fixed (byte* pOut = mergedImage)
				return Proc.Fuse(Proc.AllImages(nbImages), w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut, (byte*)imagesBuffer.Address, pOut, fp);
		}

		#endregion

		#region Mirror ball

		/// <summary>RGBE w x h into RGBE 2w x h.</summary>
		public static int remap_hdr(int interpMethod, int width, int height, byte* pSource, byte* pTarget)
		{
			float[] src = new float[(long)width * height * 3];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					long i = (long)y * width + x;
					Io.GetHdr(pSource, width, x, y, out src[3 * i], out src[3 * i + 1], out src[3 * i + 2]);
				}
			IntPtr target = (IntPtr)pTarget;
			Proc.Remap(interpMethod, width, height, 3, src, (u, v, px) =>
				Io.SetHdr((byte*)target, 2 * width, u, v, px[0], px[1], px[2]));
			return 1;
		}

		/// <summary>8 or 16-bit rows of rowStrideIn samples into rows of rowStrideOut samples, twice as wide.</summary>
		public static int remap_ldr(int interpMethod, int bps, int width, int height, int rowStrideIn, int rowStrideOut, int spp, byte* pSource, byte* pTarget)
		{
			int bytes = bps / 8;
			float max = bytes == 2 ? 65535f : 255f;
			float[] src = new float[(long)width * height * spp];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width * spp; x++)
					src[(long)y * width * spp + x] = Proc.Read(pSource, (long)y * rowStrideIn + x, bytes) / max;
			IntPtr target = (IntPtr)pTarget;
			Proc.Remap(interpMethod, width, height, spp, src, (u, v, px) =>
			{
				for (int c = 0; c < spp; c++) Proc.Write((byte*)target, (long)v * rowStrideOut + u * spp + c, bytes, px[c]);
			});
			return 1;
		}

		#endregion

		#region I - Licence

		/// <summary>The stand-in knows no registration: every key is answered "not registered".</summary>
		public static int pm_check_v4(string registrationKey)
		{
			return 0;
		}

		/// <summary>The data file pm.dat is not shipped; this always fails, so the caller falls back to procf.</summary>
		public static int pmgj(int Width, int Height, int RowStride, int SamplesPerPixel, int BitsPerSample, string datPath, byte* pBuf)
		{
			return -1;
		}

		/// <summary>Marks the image: two sets of diagonal bands, pixels pulled halfway to white (8 or 16 bits).</summary>
		public static void procf(int w, int Height, int RowStride, int SamplesPerPixel, int BitsPerSample, byte* pBuf)
		{
			int bytes = BitsPerSample / 8, period = Math.Max(16, Math.Max(w, Height) / 6), band = Math.Max(3, period / 10);
			if (bytes != 1 && bytes != 2) return;
			float max = bytes == 2 ? 65535f : 255f;
			for (int y = 0; y < Height; y++)
				for (int x = 0; x < w; x++)
				{
					if ((x + y) % period >= band && (x - y + 1000 * period) % period >= band) continue;
					for (int c = 0; c < SamplesPerPixel; c++)
					{
						long o = (long)y * RowStride + x * SamplesPerPixel + c;
						Proc.Write(pBuf, o, bytes, 0.5f + 0.5f * Proc.Read(pBuf, o, bytes) / max);
					}
				}
		}

		/// <summary>Always refuses: the pixels are left as they are.</summary>
		public static int RemoveWatermark(int w, int h, int rowStride, int s, int bitsPerSample, string datPath, byte* bits)
		{
			return -1;
		}

		#endregion

		#region Routines behind the entry points (nested, so that their names stay apart from the other half)

		private static class Proc
		{
			internal static float Read(byte* p, long i, int bytes)
			{
				return bytes == 2 ? *(ushort*)(p + 2 * i) : p[i];
			}

			internal static void Write(byte* p, long i, int bytes, float v01)
			{
				if (v01 < 0f) v01 = 0f; else if (v01 > 1f) v01 = 1f;
				if (bytes == 2) *(ushort*)(p + 2 * i) = (ushort)(v01 * 65535f + 0.5f);
				else p[i] = (byte)(v01 * 255f + 0.5f);
			}

			internal static float Luma(float c0, float c1, float c2, bool bgr)
			{
				return bgr ? 0.114f * c0 + 0.587f * c1 + 0.299f * c2 : 0.299f * c0 + 0.587f * c1 + 0.114f * c2;
			}

			internal static int[] SortOrder(float[] values)
			{
				int[] order = new int[values.Length];
				for (int i = 0; i < order.Length; i++) order[i] = i;
				Array.Sort((float[])values.Clone(), order);
				return order;
			}

			internal static float Clamp01(float v)
			{
				return v < 0f ? 0f : (v > 1f ? 1f : v);
			}

			internal static float Percentile(List<float> sorted, float percent)
			{
				if (sorted.Count == 0) return 0f;
				int i = (int)(percent / 100f * (sorted.Count - 1) + 0.5f);
				return sorted[Math.Max(0, Math.Min(sorted.Count - 1, i))];
			}

			/// <summary>Box blur of a gw x gh grid, radius r cells, passes times; wrap joins the left and right edges.</summary>
			internal static void BlurGrid(float[] g, int gw, int gh, int r, int passes, bool wrap)
			{
				float[] t = new float[g.Length];
				for (int pass = 0; pass < passes; pass++)
				{
					for (int y = 0; y < gh; y++)
						for (int x = 0; x < gw; x++)
						{
							float s = 0f;
							for (int k = -r; k <= r; k++)
							{
								int xx = x + k;
								xx = wrap ? ((xx % gw) + gw) % gw : Math.Max(0, Math.Min(gw - 1, xx));
								s += g[y * gw + xx];
							}
							t[y * gw + x] = s / (2 * r + 1);
						}
					for (int y = 0; y < gh; y++)
						for (int x = 0; x < gw; x++)
						{
							float s = 0f;
							for (int k = -r; k <= r; k++)
								s += t[Math.Max(0, Math.Min(gh - 1, y + k)) * gw + x];
							g[y * gw + x] = s / (2 * r + 1);
						}
				}
			}

			internal static float Bilinear(float[] g, int gw, int gh, float gx, float gy)
			{
				gx = Math.Max(0f, Math.Min(gw - 1, gx)); gy = Math.Max(0f, Math.Min(gh - 1, gy));
				int x0 = (int)gx, y0 = (int)gy, x1 = Math.Min(gw - 1, x0 + 1), y1 = Math.Min(gh - 1, y0 + 1);
				float fx = gx - x0, fy = gy - y0;
				return (g[y0 * gw + x0] * (1 - fx) + g[y0 * gw + x1] * fx) * (1 - fy) + (g[y1 * gw + x0] * (1 - fx) + g[y1 * gw + x1] * fx) * fy;
			}

			/// <summary>Grey pyramid: level 0 full size, each next level halved by 2x2 averages.</summary>
			internal static List<byte[]> GreyPyramid(byte* img, int w, int h, int spp, int bytes, int levels)
			{
				List<byte[]> pyr = new List<byte[]>();
				byte[] g = new byte[w * h];
				for (int i = 0; i < w * h; i++)
				{
					float s = 0f;
					for (int c = 0; c < spp; c++) s += Read(img, (long)i * spp + c, bytes);
					g[i] = (byte)(s / spp / (bytes == 2 ? 257f : 1f));
				}
				pyr.Add(g);
				for (int l = 1; l < levels; l++)
				{
					int pw = w >> (l - 1), ph = h >> (l - 1), lw = pw / 2, lh = ph / 2;
					byte[] p = pyr[l - 1], q = new byte[lw * lh];
					for (int y = 0; y < lh; y++)
						for (int x = 0; x < lw; x++)
							q[y * lw + x] = (byte)((p[2 * y * pw + 2 * x] + p[2 * y * pw + 2 * x + 1] + p[(2 * y + 1) * pw + 2 * x] + p[(2 * y + 1) * pw + 2 * x + 1]) / 4);
					pyr.Add(q);
				}
				return pyr;
			}

			internal static int Median(byte[] g)
			{
				int[] hist = new int[256];
				foreach (byte v in g) hist[v]++;
				int n = 0, m = 0;
				while (m < 255 && (n += hist[m]) < g.Length / 2) m++;
				return m;
			}

			/// <summary>Median threshold bitmaps compared from the coarsest level, +-1 pixel around twice the previous shift.</summary>
			internal static void FindShift(List<byte[]> a, List<byte[]> b, int w, int h, out int dx, out int dy)
			{
				dx = dy = 0;
				for (int l = a.Count - 1; l >= 0; l--)
				{
					int lw = w >> l, lh = h >> l, ma = Median(a[l]), mb = Median(b[l]), bx = 2 * dx, by = 2 * dy;
					long best = long.MaxValue;
					byte[] pa = a[l], pb = b[l];
					for (int sy = by - 1; sy <= by + 1; sy++)
						for (int sx = bx - 1; sx <= bx + 1; sx++)
						{
							long err = 0;
							for (int y = Math.Max(0, -sy); y < Math.Min(lh, lh - sy); y++)
								for (int x = Math.Max(0, -sx); x < Math.Min(lw, lw - sx); x++)
								{
									int va = pa[y * lw + x], vb = pb[(y + sy) * lw + x + sx];
									if (Math.Abs(va - ma) > 4 && Math.Abs(vb - mb) > 4 && (va > ma) != (vb > mb)) err++;
								}
							if (err < best || (err == best && sx == bx && sy == by)) { best = err; dx = sx; dy = sy; }
						}
				}
			}

			/// <summary>Aligns every image of the stack on the middle one; wh[0] = 1 keeps the size (edges repeated),
			/// otherwise the common area is kept and the stack repacked; wh receives the new width and height.</summary>
			internal static int Align(int nbImages, int width, int height, int spp, int bps, int[] wh, byte* stack, int maxShift, QuarevelCallbacks.ProgressCallback callback)
			{
				bool noCrop = wh[0] == 1;
				int bytes = bps / 8, px = spp * bytes, refIdx = nbImages / 2, levels = 1;
				long size = (long)width * height * px;
				while ((1 << levels) <= maxShift && levels < 8 && (Math.Min(width, height) >> levels) >= 8) levels++;
				int[] dx = new int[nbImages], dy = new int[nbImages];
				List<byte[]> refPyr = GreyPyramid(stack + refIdx * size, width, height, spp, bytes, levels);
				for (int i = 0, done = 0; i < nbImages; i++)
				{
					if (i == refIdx) continue;
					FindShift(refPyr, GreyPyramid(stack + i * size, width, height, spp, bytes, levels), width, height, out dx[i], out dy[i]);
					if (callback != null)
					{
						int cancel = 0;
						callback((float)++done / Math.Max(1, nbImages - 1), ref cancel);
						if (cancel != 0) return -1;
					}
				}
				int x0 = 0, y0 = 0, x1 = width, y1 = height;
				for (int i = 0; i < nbImages && !noCrop; i++)
				{
					x0 = Math.Max(x0, -dx[i]); x1 = Math.Min(x1, width - dx[i]);
					y0 = Math.Max(y0, -dy[i]); y1 = Math.Min(y1, height - dy[i]);
				}
				if (x1 - x0 < 16 || y1 - y0 < 16) { x0 = y0 = 0; x1 = width; y1 = height; }
				int nw = x1 - x0, nh = y1 - y0;
				byte[] tmp = new byte[size];
				for (int i = 0; i < nbImages; i++)
				{
					Marshal.Copy((IntPtr)(stack + i * size), tmp, 0, (int)size);
					byte* dst = stack + (long)i * nw * nh * px;
					fixed (byte* src = tmp)
						for (int y = 0; y < nh; y++)
						{
							int sy = Math.Max(0, Math.Min(height - 1, y0 + y + dy[i]));
							for (int x = 0; x < nw; x++)
							{
								int sx = Math.Max(0, Math.Min(width - 1, x0 + x + dx[i]));
								Buffer.MemoryCopy(src + ((long)sy * width + sx) * px, dst + ((long)y * nw + x) * px, px, px);
							}
						}
				}
				wh[0] = nw;
				wh[1] = nh;
				return 1;
			}

			/// <summary>3x3 [1 2 1] blur blended with the source by strength (0..1); rowStride in samples.</summary>
			internal static void BlurBlend(int w, int h, int spp, int rowStride, int bytes, float strength, byte* src, byte* dst)
			{
				float s = Clamp01(strength), max = bytes == 2 ? 65535f : 255f;
				Parallel.For(0, h, y =>
				{
					for (int x = 0; x < w; x++)
						for (int c = 0; c < spp; c++)
						{
							float sum = 0f;
							for (int j = -1; j <= 1; j++)
								for (int i = -1; i <= 1; i++)
								{
									int yy = Math.Max(0, Math.Min(h - 1, y + j)), xx = Math.Max(0, Math.Min(w - 1, x + i));
									sum += (2 - Math.Abs(i)) * (2 - Math.Abs(j)) * Read(src, (long)yy * rowStride + xx * spp + c, bytes);
								}
							long o = (long)y * rowStride + x * spp + c;
							float v = Read(src, o, bytes);
							Write(dst, o, bytes, (v + s * (sum / 16f - v)) / max);
						}
				});
			}

			/// <summary>Base blur radius in pixels from a smoothing amount 0..1: 0.5% to 8% of the larger side.</summary>
			internal static int BaseRadius(int width, int height, float smoothing)
			{
				return Math.Max(2, (int)(Math.Max(width, height) * 0.005 * Math.Pow(2.0, 4 * Clamp01(smoothing))));
			}

			internal static void AddHistogram(int[] local, int* histogram)
			{
				if (histogram == null) return;
				for (int i = 0; i < 256; i++)
					if (local[i] != 0) Interlocked.Add(ref histogram[i], local[i]);
			}

			/// <summary>Writes one pixel (linear-to-display work done by the caller) as BGR or RGB and counts its luminance.</summary>
			internal static void PutPixel(byte* dst, long o, int spp, int bytes, bool rgb, float r, float g, float b, int[] hist)
			{
				r = Clamp01(r); g = Clamp01(g); b = Clamp01(b);
				float l = 0.299f * r + 0.587f * g + 0.114f * b;
				if (spp < 3) Write(dst, o, bytes, l);
				else
				{
					Write(dst, o, bytes, rgb ? r : b); Write(dst, o + 1, bytes, g); Write(dst, o + 2, bytes, rgb ? b : r);
					for (int c = 3; c < spp; c++) Write(dst, o + c, bytes, 1f);
				}
				hist[Math.Min(255, (int)(l * 255f + 0.5f))]++;
			}

			/// <summary>Linear RGB of a pixel: RGBE for 32-bit documents, else BGR samples of CalcRowStride rows through the camera curve.</summary>
			internal static void Decode(int docType, int w, int spp, byte* img, float* camCurve, int x, int y, out float r, out float g, out float b)
			{
				if (docType == (int)EHdrDocumentType.HDR_32F)
				{
					Io.GetHdr(img, w, x, y, out r, out g, out b);
					return;
				}
				int bytes = docType == (int)EHdrDocumentType.HDR_16F ? 2 : 1, max = bytes == 2 ? 65535 : 255;
				long o = (long)y * ((w * spp + 3) / 4 * 4) + x * spp;
				int c0 = (int)Read(img, o, bytes), c1 = spp < 3 ? c0 : (int)Read(img, o + 1, bytes), c2 = spp < 3 ? c0 : (int)Read(img, o + 2, bytes);
				bool curve = camCurve != null && camCurve[max] > 0f;
				b = curve ? camCurve[c0] : (float)Math.Pow(c0 / (float)max, 2.2);
				g = curve ? camCurve[c1] : (float)Math.Pow(c1 / (float)max, 2.2);
				r = curve ? camCurve[c2] : (float)Math.Pow(c2 / (float)max, 2.2);
			}

			/// <summary>Unsharp mask: out = in + amount * (in - 3x3 blur).</summary>
			internal static void Sharpen(float amount, int width, int height, int rowStride, int spp, int bytes, byte* pIn, byte* pOut)
			{
				float max = bytes == 2 ? 65535f : 255f;
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
						for (int c = 0; c < spp; c++)
						{
							float sum = 0f;
							for (int j = -1; j <= 1; j++)
								for (int i = -1; i <= 1; i++)
									sum += Read(pIn, (long)Math.Max(0, Math.Min(height - 1, y + j)) * rowStride + Math.Max(0, Math.Min(width - 1, x + i)) * spp + c, bytes);
							long o = (long)y * rowStride + x * spp + c;
							float v = Read(pIn, o, bytes);
							Write(pOut, o, bytes, (v + amount * (v - sum / 9f)) / max);
						}
			}

			internal static bool Invert3(double[] m, double[] inv)
			{
				double det = m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
				if (Math.Abs(det) < 1e-12) return false;
				inv[0] = (m[4] * m[8] - m[5] * m[7]) / det; inv[1] = (m[2] * m[7] - m[1] * m[8]) / det; inv[2] = (m[1] * m[5] - m[2] * m[4]) / det;
				inv[3] = (m[5] * m[6] - m[3] * m[8]) / det; inv[4] = (m[0] * m[8] - m[2] * m[6]) / det; inv[5] = (m[2] * m[3] - m[0] * m[5]) / det;
				inv[6] = (m[3] * m[7] - m[4] * m[6]) / det; inv[7] = (m[1] * m[6] - m[0] * m[7]) / det; inv[8] = (m[0] * m[4] - m[1] * m[3]) / det;
				return true;
			}

			/// <summary>Plain mean of the stack's images, bpsIn to bpsOut, into rows of outRowStride samples.</summary>
			internal static int AverageCore(int nbImages, int w, int h, int outRowStride, int spp, int bpsIn, int bpsOut, byte* pIn, byte* pOut)
			{
				int bi = bpsIn / 8, bo = bpsOut / 8;
				long size = (long)w * h * spp;
				float div = nbImages * (bi == 2 ? 65535f : 255f);
				for (int y = 0; y < h; y++)
					for (int x = 0; x < w * spp; x++)
					{
						float s = 0f;
						for (int n = 0; n < nbImages; n++) s += Read(pIn, n * size + (long)y * w * spp + x, bi);
						Write(pOut, (long)y * outRowStride + x, bo, s / div);
					}
				return 1;
			}

			/// <summary>Shape of a fusion: centre and spread of the well-exposedness weight, share of the local mean
			/// luminance (over radius, sampled every step pixels) in that weight, and the finishing touches.</summary>
			internal class FusionParams
			{
				public float Mid = 0.5f, Sigma = 0.2f, Local, Saturation = 1f, Shadows, Black, White = 1f, Gamma = 1f;
				public int Radius = 40, Step = 4, NbProc = Environment.ProcessorCount;
				public bool Wrap;
				public byte[] GhostMask;
				public int[] FixedExpo;
			}

			/// <summary>Per pixel: out = sum(wk * Ik) / sum(wk), wk = exp(-(Lk - mid)^2 / (2 sigma^2)) of the pixel's luminance
			/// (mixed with its local mean by Local); where the ghost mask holds m > 0, image FixedExpo[m-1] alone is used.</summary>
			internal static int Fuse(int[] images, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, byte* stack, byte* pOut, FusionParams fp)
			{
				int bi = bpsIn / 8, bo = bpsOut / 8, cell = Math.Max(2, fp.Radius / 2), gw = (w + cell - 1) / cell, gh = (h + cell - 1) / cell;
				long size = (long)w * h * spp;
				float max = bi == 2 ? 65535f : 255f, k2 = 1f / (2f * fp.Sigma * fp.Sigma);
				bool bgr = rgb2bgr != 0;
				float[][] local = new float[images.Length][];
				for (int k = 0; k < images.Length && fp.Local > 0f; k++)
				{
					local[k] = new float[gw * gh];
					byte* img = stack + images[k] * size;
					for (int gy = 0; gy < gh; gy++)
						for (int gx = 0; gx < gw; gx++)
						{
							float s = 0f; int n = 0;
							for (int y = gy * cell; y < Math.Min(h, (gy + 1) * cell); y += fp.Step)
								for (int x = gx * cell; x < Math.Min(w, (gx + 1) * cell); x += fp.Step, n++)
								{
									long o = ((long)y * w + x) * spp;
									s += spp < 3 ? Read(img, o, bi) : Luma(Read(img, o, bi), Read(img, o + 1, bi), Read(img, o + 2, bi), bgr);
								}
							local[k][gy * gw + gx] = s / (n * max);
						}
					BlurGrid(local[k], gw, gh, 1, 2, fp.Wrap);
				}
				Parallel.For(0, h, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, fp.NbProc) }, y =>
				{
					float[] acc = new float[spp], v = new float[spp];
					for (int x = 0; x < w; x++)
					{
						long o = ((long)y * w + x) * spp;
						int ghost = fp.GhostMask != null && fp.FixedExpo != null ? fp.GhostMask[(long)y * w + x] : 0;
						int only = ghost > 0 && ghost <= fp.FixedExpo.Length ? fp.FixedExpo[ghost - 1] : -1;
						float sw = 0f;
						for (int c = 0; c < spp; c++) acc[c] = 0f;
						for (int k = 0; k < images.Length; k++)
						{
							if (only >= 0 && images[k] != only) continue;
							for (int c = 0; c < spp; c++) v[c] = Read(stack, images[k] * size + o + c, bi) / max;
							float l = spp < 3 ? v[0] : Luma(v[0], v[1], v[2], bgr);
							if (local[k] != null) l += fp.Local * (Bilinear(local[k], gw, gh, (x + 0.5f) / cell - 0.5f, (y + 0.5f) / cell - 0.5f) - l);
							float wt = (float)Math.Exp(-(l - fp.Mid) * (l - fp.Mid) * k2) + 1e-4f;
							for (int c = 0; c < spp; c++) acc[c] += wt * v[c];
							sw += wt;
						}
						if (sw == 0f) sw = 1f;
						float lo = spp < 3 ? acc[0] / sw : Luma(acc[0] / sw, acc[1] / sw, acc[2] / sw, bgr);
						for (int c = 0; c < spp; c++)
						{
							float u = c < 3 ? lo + fp.Saturation * (acc[c] / sw - lo) : acc[c] / sw;
							u = Clamp01(u);
							u += fp.Shadows * u * (1f - u) * (1f - u);
							u = Clamp01((u - fp.Black) / (fp.White - fp.Black));
							Write(pOut, (long)y * outRowStride + x * spp + c, bo, (float)Math.Pow(u, fp.Gamma));
						}
					}
				});
				return 1;
			}

			internal static int[] AllImages(int nbImages)
			{
				int[] images = new int[nbImages];
				for (int i = 0; i < nbImages; i++) images[i] = i;
				return images;
			}

			/// <summary>Strength -10..10 narrows the weight and gives the local mean over rMax more say; saturation -10..10.</summary>
			internal static FusionParams IntensiveParams(int pas, int rMax, float sldCompression, float sldSat)
			{
				FusionParams fp = new FusionParams();
				fp.Sigma = 0.2f * (float)Math.Pow(2.0, -sldCompression / 10.0);
				fp.Local = 0.5f + sldCompression / 40f;
				fp.Radius = rMax;
				fp.Step = Math.Max(1, pas);
				fp.Saturation = Math.Max(0f, 1f + sldSat / 10f);
				return fp;
			}

			/// <summary>Interpolated value of plane c of a w x h float image of spp planes: 0 nearest, 2 bilinear, 1 bicubic.</summary>
			internal static float Interpolate(float[] img, int w, int h, int spp, int c, float fx, float fy, int interp)
			{
				if (interp != 1 && interp != 2)
					return img[((long)Math.Max(0, Math.Min(h - 1, (int)Math.Floor(fy + 0.5f))) * w + Math.Max(0, Math.Min(w - 1, (int)Math.Floor(fx + 0.5f)))) * spp + c];
				int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy), n = interp == 1 ? 2 : 1;
				float tx = fx - x0, ty = fy - y0, s = 0f;
				for (int j = 1 - n; j <= n; j++)
					for (int i = 1 - n; i <= n; i++)
					{
						float wx = interp == 1 ? CubicWeight(i - tx) : 1f - Math.Abs(i - tx), wy = interp == 1 ? CubicWeight(j - ty) : 1f - Math.Abs(j - ty);
						s += wx * wy * img[((long)Math.Max(0, Math.Min(h - 1, y0 + j)) * w + Math.Max(0, Math.Min(w - 1, x0 + i))) * spp + c];
					}
				return s;
			}

			internal static float CubicWeight(float d)
			{
				d = Math.Abs(d);
				return d < 1f ? 1.5f * d * d * d - 2.5f * d * d + 1f : (d < 2f ? -0.5f * d * d * d + 2.5f * d * d - 4f * d + 2f : 0f);
			}

			/// <summary>Mirror ball (the disc inscribed in w x h) to an equirectangular panorama of 2w x h: output column u
			/// is longitude (-pi..pi, the centre facing the camera, i.e. the ball's centre), row v latitude (+pi/2 at the top).
			/// The ball normal for a direction d is the half vector of d and the direction to the camera (+z).</summary>
			internal static void Remap(int interp, int w, int h, int spp, float[] src, Action<int, int, float[]> put)
			{
				int ow = 2 * w;
				float cx = w / 2f, cy = h / 2f, rad = Math.Min(w, h) / 2f;
				Parallel.For(0, h, v =>
				{
					float[] px = new float[spp];
					double lat = Math.PI / 2 - (v + 0.5) / h * Math.PI;
					for (int u = 0; u < ow; u++)
					{
						double lon = (u + 0.5) / ow * 2 * Math.PI - Math.PI;
						double dx = -Math.Cos(lat) * Math.Sin(lon), dy = Math.Sin(lat), dz = Math.Cos(lat) * Math.Cos(lon) + 1.0;
						double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
						double nx = len > 1e-9 ? dx / len : 1.0, ny = len > 1e-9 ? dy / len : 0.0;
						float fx = (float)(cx + nx * rad - 0.5), fy = (float)(cy - ny * rad - 0.5);
						for (int c = 0; c < spp; c++) px[c] = Interpolate(src, w, h, spp, c, fx, fy, interp);
						put(u, v, px);
					}
				});
			}
		}

		#endregion
	}
}
