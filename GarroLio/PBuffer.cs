/*
 * Describes a block of unmanaged memory as a length in bytes plus an element type. It is backed
 * either by a raw pointer the caller supplies (ClientSide) or by a named block held by the
 * processing server. Server-backed buffers start unmapped. Map asks the server once to make the
 * block present, attaches to it by name and maps a view. Unmap closes the view and handle, so a
 * later Map attaches again. Dispose unmaps and marks the buffer Disposed, after which Map and
 * Unmap throw.
 */
using System;
using System.Runtime.InteropServices;
using Quarevel.Utils;

namespace GarroLio
{
    public class PBuffer : IDisposable
    {
        /// <summary>
        /// ServerSide buffers cannot be mapped; only Shareable ones attach to the server's memory
        /// by name.
        /// </summary>
        internal enum EBufferType
        {
            ClientSide = 0,
            ServerSide = 1,
            Shareable = 2,
            Disposed = 3
        };

        public IntPtr Address
        {
            // Maps on read, so this can contact the processing server, and it throws once the
            // buffer is disposed.
            get { Map(); return ptr; }

        }

        /// <summary>
        /// Returns the current pointer without mapping; zero for a server-backed buffer that is not
        /// mapped.
        /// </summary>
        public IntPtr AddressIfMapped { get { return ptr; } }

        public Int64 Length
        {
            get { return len; }
            set { len = value; }
        }

        public bool Shareable
        {
            get { return shareable; }
        }

        public string MappingName
        {
            get { return mappingName; }
        }

        public Type ElementType
        {
            get { return type; }
            set { type = value; }
        }

        public int ElementSize
        {
            // For example, typeof(int) gives 4; Length is never divided by this.
            get { return Marshal.SizeOf(this.type); }
        }

        /// <summary>
        /// Length is already in bytes, as MemoryManager stores it, so it is the full length.
        /// </summary>
        public long FullLength
        {
            get { return Length; }
        }
        
        private EBufferType bufferType;
        private Int64 len;
        private Type type;
        private bool shareable;
        private string mappingName;
        internal EBufferType BufferType
        {
            get  { return bufferType; }
        }
        /// <summary>
        /// Set once the server has been asked for the block, so a Map after Unmap reattaches
        /// without asking again.
        /// </summary>
        bool allocated;

        IntPtr handle = IntPtr.Zero;
        IntPtr ptr = IntPtr.Zero;

        /// <summary>
        /// Wraps memory the caller already owns; Map and Unmap leave it untouched.
        /// </summary>
        public PBuffer(Type type, IntPtr ptr, Int64 len)
        {
            this.bufferType = EBufferType.ClientSide;
            this.ptr = ptr;
            this.len = len;
            this.type = type;
        }

        public PBuffer(IntPtr ptr, Int64 len) : this(typeof(byte), ptr, len)
        {

        }

        /// <summary>
        /// No memory is touched here; len is in bytes, and the server block is created on the first
        /// Map.
        /// </summary>
        public PBuffer(Type type, Int64 len, bool shareable, string mappingName)
        {
            this.bufferType = shareable ? EBufferType.Shareable : EBufferType.ServerSide;
            this.ptr = IntPtr.Zero;
            this.len = len;
            this.type = type;
            this.shareable = shareable;
            this.mappingName = mappingName;
        }

        public PBuffer(Int64 len, bool shareable, string mappingName) : 
            this(typeof(byte), len, shareable, mappingName) {}

        public void Map()
        {
            if (this.bufferType == EBufferType.Disposed)
                throw new Exceptions.MemoryManagerException("Attempt to access disposed PBuffer");

            if (this.BufferType == EBufferType.ClientSide)
                return;

            if (this.Shareable == false)
                throw new Exceptions.MemoryManagerException("Attempt to map nonshareable memory");

            // Already mapped, so repeated calls return at once.
            if (ptr != IntPtr.Zero)
                return;

            if (handle == IntPtr.Zero)
            {
                if (!allocated)
                {
                    ProcessingServerHandler.Instance.EnsureServerMemoryPresent(mappingName,len, shareable);
                    this.allocated = true;
                }
                this.handle = SharedMemoryUtils.AttachToSharedMemory(this.mappingName);
            }
            this.ptr = SharedMemoryUtils.MapSharedMemory(handle, 0, (ulong)this.len);
        }
        public void Unmap()
        {
            if (this.bufferType == EBufferType.Disposed)
                throw new Exceptions.MemoryManagerException("Attempt to unmap disposed PBuffer");

            if (this.BufferType == EBufferType.ClientSide)
                return;

            if (ptr != IntPtr.Zero)
            {
                // The field is cleared before unmapping so it never holds a view that has been
                // released.
                IntPtr p = ptr;
                ptr = IntPtr.Zero;
                SharedMemoryUtils.UnmapSharedMemory(p);
            }

            if (handle != IntPtr.Zero)
            {
                SharedMemoryUtils.CloseSharedMemory(handle);
                handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Reads one byte at a byte offset from the mapped start, whatever ElementType is.
        /// </summary>
        public unsafe byte this[int index]
        {
            get
            {
                this.Map();
                unsafe
                {
                    byte* ptr = (byte*)this.Address.ToPointer();
                    return ptr[index];
                }
            }
        }

        /// <summary>
        /// Only the local view and handle are released; deleting the server's block is left to
        /// MemoryManager.Free.
        /// </summary>
        public void Dispose()
        {
            this.Unmap();
            this.bufferType = EBufferType.Disposed;
        }

    }
}
