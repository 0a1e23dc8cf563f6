/*
 * A single shared instance, created on first access, holds lookup tables that are each built on
 * first read and then reused. The Get methods return copies, so callers can change them without
 * altering the shared tables.
 */
using System;


namespace AldeFen.Utils
{
	public class PreCalculated
	{
		private static PreCalculated instance;

		public static PreCalculated Instance {
			get {
				if (instance == null)
				{
					instance = new PreCalculated();
				}
				return instance;
			}
		}


		private byte[,] ratios;

		public byte[,] ScalingRatios
		{
			get
			{
				if (ratios == null)
				{
					ratios = new byte[256,256];
					for (int i = 0; i < 256; i++)
					{
						for (int j = 0; j < 256; j++)
						{
							// Scaled product of two bytes: 255 and 128 give 127.
							ratios[i,j] = (byte) ((i * j) >> 8);
						}
					}
				}
				return ratios;
			}
		}

		private float[] exps2;

		public float[] ExponentsOfTwo
		{
			get {
				if (exps2 == null) {
					exps2 = new float[256];
					for (int i = 0; i < 256; i ++) {
						// Index 128 maps to 1, so index i holds 2 to the power i - 128.
						exps2[i] = (float)Math.Pow(2, i - 128);
					}
				}
				return exps2;
			}
		}

		private float[] expLut;

		public unsafe float[] ExpLut
		{
			get {
				if (expLut == null) {
					expLut = new float[256];
					unsafe {
						fixed (float *_ptr = expLut) {
							InteropPM.GetExpLut(_ptr);
						}
					}
				}
				return expLut;
			}
		}

		public float[] GetExponentsOfTwo()
		{
			return (float[]) ExponentsOfTwo.Clone();
		}

		public float[] GetExpLut()
		{
			return (float[]) ExpLut.Clone();
		}
	}
}
