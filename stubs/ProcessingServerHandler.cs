// Stand-in for the client of the product's out-of-process processing server, which owns the
// shared memory blocks of server-side PBuffers. No server exists here: the program leaves
// MemoryManager in its unmanaged-memory mode, where every buffer is client-side and neither
// member below is reached.
using GarroLio.Exceptions;

namespace GarroLio
{
    public class ProcessingServerHandler
    {
        private static readonly ProcessingServerHandler instance = new ProcessingServerHandler();

        public static ProcessingServerHandler Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Would ask the server to create the named block; there is no server to ask.
        /// </summary>
        public void EnsureServerMemoryPresent(string mappingName, long length, bool shareable)
        {
            throw new ServerCommunicationException("No processing server is available to create " + mappingName);
        }

        /// <summary>
        /// No server block is ever created, so there is nothing to delete.
        /// </summary>
        public void DeleteServerMemory(string mappingName)
        {
        }
    }
}
