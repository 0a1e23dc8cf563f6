/*
 * Hands out PBuffer blocks in one of two modes. In the first, a process-wide manager names each
 * block and tracks it in a list. In the second, used when the manager is disabled, blocks are
 * plain HGlobal allocations. Initialize sets the static mode flags and creates the instance, and
 * the Instance getter initializes with both flags true if nothing has. In a 32-bit process the
 * constructor maps a large shared-memory block, and the first Allocate releases it through
 * ClearAddressSpace. Free removes a buffer from the list under its lock, disposes it and, unless
 * it was client-side, asks the processing server to delete its memory.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Runtime.InteropServices;
using Quarevel.Utils;

namespace GarroLio
{
    public class MemoryManager
    {
        #region Member Variables
        private PBuffer baseBuffer;
        /// <summary>
        /// Every buffer allocated by this instance and not yet freed; access is guarded by locking
        /// the list itself.
        /// </summary>
        private ArrayList allocateds;
        int currProcessID;
        /// <summary>
        /// Mapped view of the large block from the constructor, or zero once ClearAddressSpace has
        /// released it; volatile so the unlocked check there sees another thread's reset.
        /// </summary>
        volatile IntPtr largeIntPtrAddr;
        IntPtr largeIntPtrHandle = IntPtr.Zero;
        object largeIntPtrLock = new Object();

        // static (singleton) stuff
        private static MemoryManager instance = null;
        /// <summary>
        /// When false, the static AllocMem and FreeMem bypass the instance and use
        /// Marshal.AllocHGlobal and FreeHGlobal directly.
        /// </summary>
        private static bool useManager = false;
        private static bool serverSide = false;
        #endregion

        #region Properties
        private long counter = 0;
        /// <summary>
        /// If no instance exists, calls Initialize(true, true), which also turns both static flags
        /// on.
        /// </summary>
        private static MemoryManager Instance
        {
            get
            {
                if (instance == null)
                    Initialize(true, true);
                return instance;
            }
        }
        private int NumBuffer { get { return allocateds.Count; } }
        private PBuffer LastAllocated { get { return (PBuffer)allocateds[NumBuffer - 1]; } }
        #endregion

        /// <summary>
        /// Picks the mode for the static helpers; calling it again with enableManager true replaces
        /// the instance, and with it the list of tracked buffers.
        /// </summary>
        public static void Initialize(bool enableManager, bool serverSide)
        {
            useManager = enableManager;
            MemoryManager.serverSide = serverSide;

            if (useManager)
                instance = new MemoryManager();
        }

        object CounterLock = new Object();
        /// <summary>
        /// Builds a mapping name from the process id and an incremented counter: process 4120 on
        /// its third call gives mb4120-3. The lock keeps two threads from getting the same number.
        /// </summary>
        private string GetNextBlockName()
        {
            long loccount;
            lock(CounterLock)
            {
                loccount = (++counter);
            }
            return "mb" + this.currProcessID + "-" + loccount;
        }

        public MemoryManager()
        {
            allocateds = new ArrayList();
            this.currProcessID = Process.GetCurrentProcess().Id;

            if (MemoryUtils.ProcessHas32BitAddressSpace)
            {
                long largesBlock = MemoryUtils.GetLargest32AddrBitMemoryBlockSize();
                // For example, a 2000MB largest free block gives an 1800MB block.
                long toAlloc = (long)(largesBlock * 0.90); // go 10% smaller for managed heap
                MiscUtils.TraceMsg("Largest virtual block is {0}MB.  Allocating unmanaged block of {1}MB.",
                    largesBlock / 1048576L, toAlloc / 1048576L);

                // The mapping keeps that address range occupied until ClearAddressSpace unmaps it.
                largeIntPtrHandle = SharedMemoryUtils.CreateSharedMemory((ulong)toAlloc, "LargeBlock");
                largeIntPtrAddr = SharedMemoryUtils.MapSharedMemory(largeIntPtrHandle, 0, (ulong)toAlloc);
            }
        }

        public PBuffer Allocate(Type type, long toAlloc)
        {
            return Allocate(type, toAlloc, true);
        }
        /// <summary>
        /// The size passed to PBuffer is in bytes, so 1000 ints become 4000. The buffer starts
        /// unmapped, and server memory is only requested when it is first mapped. The large block
        /// is released first so its address space is free for this and later mappings.
        /// </summary>
        public PBuffer Allocate(Type type, long toAlloc, bool shareable)
        {
            ClearAddressSpace();

            MiscUtils.TraceMsg("Start Allocate: {0}", DateTime.Now);
            PBuffer buffer = new PBuffer(type, toAlloc * Marshal.SizeOf(type), shareable, GetNextBlockName());
            lock (allocateds)
            {
                allocateds.Add(buffer);
            }

            MiscUtils.TraceMsg("*** ALLOCATED block of {0:#,0} {1}({2})", toAlloc, buffer.ElementType.ToString(), buffer.FullLength);
            MiscUtils.TraceMsg("End Allocate: {0}", DateTime.Now);
            return buffer;
        }
        public PBuffer Allocate(long toAlloc)
        {
            return Allocate(typeof(byte), toAlloc, true);
        }
        public PBuffer Allocate(long toAlloc, bool shareable)
        {
            return Allocate(typeof(byte), toAlloc, shareable);
        }

        /// <summary>
        /// Linear search by mapped address; reading Address calls Map on each buffer it passes, so
        /// unmapped shareable buffers get mapped during the search.
        /// </summary>
        public PBuffer FindPBuffer(IntPtr ptr)
        {
            lock (allocateds)
            {
                for (int i = 0; i < allocateds.Count; i++)
                {
                    PBuffer b = (PBuffer)allocateds[i];
                    if (b.Address == ptr)
                    {
                        return b;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Matches on AddressIfMapped, so a buffer whose view is not currently mapped is not found
        /// by pointer. Only the list removal is locked; disposal and server deletion run after the
        /// lock is released. Throws MemoryManagerException when no tracked buffer matches.
        /// </summary>
        public void Free(IntPtr ptr2Free)
        {
            bool found = false;
            PBuffer b = null;
            lock (allocateds)
            {
                for (int i = 0; i < allocateds.Count; i++)
                {
                    PBuffer b2 = (PBuffer)allocateds[i];
                    if (b2.AddressIfMapped == ptr2Free)
                    {
                        allocateds.RemoveAt(i);
                        b = b2;
                        found = true;
                        MiscUtils.TraceMsg("*** FRED block of {0:#,0} at {1}", b2.Length, b2.Address);
                        break;
                    }
                }
            }
            if (!found)
            {
                throw new Exceptions.MemoryManagerException("Attempt to free pointer not assoicated with PBuffer");
            }
            PBuffer.EBufferType bufferType = b.BufferType;
            b.Dispose();

            // Server-owned blocks must also be deleted on the server, after the local view is
            // closed; the type is read first since Dispose marks the buffer Disposed.
            if (bufferType != PBuffer.EBufferType.ClientSide)
                ProcessingServerHandler.Instance.DeleteServerMemory(b.MappingName);
        }
        /// <summary>
        /// Frees by object identity. A buffer already disposed is ignored, so a second free returns
        /// quietly, but an undisposed buffer that is not in the list throws.
        /// </summary>
        public void Free(PBuffer buffer2Free)
        {
            if (buffer2Free.BufferType == PBuffer.EBufferType.Disposed)
                return;

            bool found = false;
            lock (allocateds)
            {
                for (int i = 0; i < allocateds.Count; i++)
                {
                    if (Object.ReferenceEquals(buffer2Free, allocateds[i]))
                    {
                        allocateds.RemoveAt(i);
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                throw new Exceptions.MemoryManagerException("Attempt to free unknown PBuffer");
            }

            PBuffer.EBufferType bufferType = buffer2Free.BufferType;
            buffer2Free.Dispose();
            if (bufferType != PBuffer.EBufferType.ClientSide)
                ProcessingServerHandler.Instance.DeleteServerMemory(buffer2Free.MappingName);


        }

        /// <summary>
        /// The release happens once: the first call unmaps and closes the large block and zeroes
        /// both fields, and later calls see a zero address and return without locking.
        /// </summary>
        public void ClearAddressSpace()
        {
            if (largeIntPtrAddr != IntPtr.Zero)
            {
                lock (largeIntPtrLock)
                {
                    // note that largeBlock might be Zero if another thread got in ahead of us here
                    if (largeIntPtrAddr != IntPtr.Zero)
                    {
                        SharedMemoryUtils.UnmapSharedMemory(largeIntPtrAddr);
                        SharedMemoryUtils.CloseSharedMemory(largeIntPtrHandle);
                        largeIntPtrHandle = largeIntPtrAddr = IntPtr.Zero;
                        try
                        {
                            long largesBlock = MemoryUtils.GetLargest32AddrBitMemoryBlockSize();
                            // For example, 1800MB free gives a 1710MB array.
                            long toAlloc = (long)(largesBlock * 0.95); // go 5% smaller for managed array
                            MiscUtils.TraceMsg("Largest virtual block is {0}MB.  Allocating managed block of {1}MB.",
                                largesBlock / 1048576L, toAlloc / 1048576L);

                            // Any failure here, such as the array not fitting, is swallowed; the
                            // large block stays released either way.
                            byte[] bytes = new byte[toAlloc];
                            bytes[0] = 1;
                            bytes[toAlloc - 1] = 1; // make sure the OS has committed memory in both ends of this array
                            bytes = null;
                            // The only reference is dropped before GC.Collect, so the collection
                            // can reclaim the array.
                            GC.Collect();
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
        }
        // static convenience methods for isolated allocs
        public static PBuffer AllocMem(Type type, long toAlloc, bool shareable)
        {
            // In managed mode only server-side allocation with an element type is supported;
            // client-side managed mode throws NotImplementedException.
            if (useManager)
            {
                if (serverSide)
                    return Instance.Allocate(type, toAlloc,shareable);
                else
                    throw new NotImplementedException("Only server-side allocations are implemented");
            }
            // Without the manager the byte count is element size times count, so 10 doubles give
            // 80 bytes, and the result is a ClientSide buffer holding the HGlobal pointer.
            long toAllocBytes = Marshal.SizeOf(type) * toAlloc;
            return new PBuffer(type, Marshal.AllocHGlobal(new IntPtr(toAllocBytes)), toAllocBytes);
        }
        public static PBuffer AllocMem(Type type, long toAlloc)
        {
            return AllocMem(type,toAlloc,true);
        }
        public static PBuffer AllocMem(long toAlloc, bool shareable)
        {
            // In client-side managed mode the shareable argument is dropped and the block is
            // always allocated as shareable.
            if (useManager)
            {
                if (serverSide)
                    return Instance.Allocate(toAlloc,shareable);
                else
                    return Instance.Allocate(toAlloc);
            }

            return new PBuffer(Marshal.AllocHGlobal(new IntPtr(toAlloc)), toAlloc);
        }
        public static PBuffer AllocMem(long toAlloc)
        {
            return AllocMem(toAlloc, true);
        }
        /// <summary>
        /// The pointer must come from the mode in force: the manager's list in managed mode, or
        /// AllocHGlobal otherwise.
        /// </summary>
        public static void FreeMem(IntPtr ptr2Free)
        {
            if (useManager)
            {
                Instance.Free(ptr2Free);
            }
            else
                Marshal.FreeHGlobal(ptr2Free);
        }
        /// <summary>
        /// Null is ignored. Without the manager the buffer is freed through its Address, which for
        /// a ClientSide buffer is the stored pointer. The PBuffer itself is not marked Disposed.
        /// </summary>
        public static void FreeMem(PBuffer buffer2Free)
        {
            if (buffer2Free == null)
                return;
            if (useManager)
            {
                Instance.Free(buffer2Free);
            }
            else
                FreeMem(buffer2Free.Address);
        }
        /// <summary>
        /// Does nothing when the manager is disabled, so no instance gets created here.
        /// </summary>
        public static void ClearMemAddressSpace()
        {
            if (useManager)
            {
                Instance.ClearAddressSpace();
            }
        }
    } // End class
} // End namespace
