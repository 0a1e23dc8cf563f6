using System.Runtime.InteropServices;

namespace GarroLio
{
	public class InteropPMStructs
	{
       /// <summary>
       /// The field order and int sizes must match the native struct exactly, because
       /// LayoutKind.Sequential keeps declaration order.
       /// </summary>
       [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)] 
       public struct dim_param_struct
       {
             public int wImage;      // input width (cropped if crop) and then output width
             public int hImage;      // input heigth (cropped if crop) and then output height
             public int spp;         // samples per pixel
             public int bpsIn;       // input bits per sample
             public int bpsOut;      // output bits per sample
             public int rowIn;       // input number of bytes per row
             public int rowOut;      // output number of bytes per row
             public int isBGR;       // flag to indicate inverted red and blue in output
       };

       /// <summary>
       /// There is no StructLayout attribute, but C# structs default to sequential layout. The
       /// strings marshal as ANSI char pointers, and the field order must match the native
       /// definition.
       /// </summary>
       public struct optim_param_struct
       {
			public	int nbProc;
            public int readFromDisk;                                    // if we read files from disk directly
			[MarshalAs(UnmanagedType.LPStr)] public string sourceFile;  // for the source file for raw read
			[MarshalAs(UnmanagedType.LPStr)] public string tempFile1;
			[MarshalAs(UnmanagedType.LPStr)] public string tempFile2;
			[MarshalAs(UnmanagedType.LPStr)] public string tempFile3;
			[MarshalAs(UnmanagedType.LPStr)] public string tempFile4;
			[MarshalAs(UnmanagedType.LPStr)] public string tempFile5;
		}
	}
}
