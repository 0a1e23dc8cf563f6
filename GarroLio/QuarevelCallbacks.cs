/*
 * Declares a progress callback whose cancel flag is passed by reference, so the handler can write
 * a value back to the caller.
 */
namespace GarroLio
{
	public class QuarevelCallbacks
	{
        public delegate void ProgressCallback(float progress, ref int cancel);
	}
}
