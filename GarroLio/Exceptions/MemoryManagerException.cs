/*
 * Memory manager exception that either has no message or hands the given text to its base.
 */
using GarroLio.Exceptions;

namespace GarroLio.Exceptions
{
    public class MemoryManagerException : QuarevelException
    {
        public MemoryManagerException()
            :
            base()
        {
        }

        public MemoryManagerException(string s)
            :
            base(s)
        {
        }
    }
}
