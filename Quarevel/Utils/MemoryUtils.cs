/*
 * Walks the process's virtual address space with VirtualQuery one region at a time and turns each
 * region into a formatted text row, a running maximum or a yes/no flag. GenerateMemoryMap is the
 * only walker. The map printers, the largest-free-block search and the 32-bit address space test
 * each pass it an anonymous delegate that updates a local variable it captures, and the result is
 * read once the walk ends. The formatting helpers turn each region's state, protection, type and
 * size into short tags for the map rows. MemoryManager uses the address space test and the largest
 * free block size to decide whether to reserve address space and how much. GetMemoryStatus
 * separately wraps GlobalMemoryStatus.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;
using GarroLio;

namespace Quarevel.Utils
{
    /// <summary>
    /// Win32 virtual memory queries used to find and report free address space.
    /// </summary>
    public class MemoryUtils
    {
        #region constants
        /// <summary>
        /// StateFlags tests these as bit masks, so a value with several bits set gives joined tags,
        /// for example 0x3000 gives "ComRes".
        /// </summary>
        public const int MEM_COMMIT = 0x1000;
        public const int MEM_FREE = 0x10000;
        public const int MEM_RESERVE = 0x2000;

        /// <summary>
        /// MemType matches these exactly rather than as masks, so any other value, including a
        /// combination, prints "???".
        /// </summary>
        public const uint MEM_IMAGE = 0x1000000;
        public const uint MEM_MAPPED = 0x40000;
        public const uint MEM_PRIVATE = 0x20000;

        /// <summary>
        /// ProtectionFlags compares the base protection against exactly one of these after the
        /// guard and no-cache bits are cleared.
        /// </summary>
        public const uint PAGE_READONLY = 2;
        public const uint PAGE_READWRITE = 4;
        public const uint PAGE_WRITECOPY = 8;
        public const uint PAGE_EXECUTE = 0x10;
        public const uint PAGE_EXECUTE_READ = 0x20;
        public const uint PAGE_EXECUTE_READWRITE = 0x40;
        public const uint PAGE_EXECUTE_WRITECOPY = 0x80;
        public const uint PAGE_NOACCESS = 1;
        public const uint PAGE_GUARD = 0x100;
        public const uint PAGE_NOCACHE = 0x200;
        #endregion

        /// <summary>
        /// Fills lpBuffer with the region that contains lpAddress and returns the number of bytes
        /// written. A return of 0 is the signal GenerateMemoryMap uses to stop.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern int VirtualQuery(UIntPtr lpAddress, ref MEMORY_BASIC_INFORMATION lpBuffer, int dwLength);

        /// <summary>
        /// Only dwPageSize from the result is read, to choose where the walk starts.
        /// </summary>
        [DllImport("kernel32")]
        static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)] ref SYSTEM_INFO lpSystemInfo);

        private SYSTEM_INFO system_info = new SYSTEM_INFO();
        private MEMORY_BASIC_INFORMATION mbi = new MEMORY_BASIC_INFORMATION();

        #region size formatting methods
        static string StateFlags(uint state)
        {
            string str = "";
            if ((state & MEM_COMMIT) != 0)
                str += "Com";
            if ((state & MEM_FREE) != 0)
                str += "Fre";
            if ((state & MEM_RESERVE) != 0)
                str += "Res";
            return str;
        }

        /// <summary>
        /// Uses binary units with one decimal place, for example 1536 gives "1.5K" and 3145728
        /// gives "3.0M". Sizes under 1024 are printed as a plain number with no suffix.
        /// </summary>
        static string SizeStr(long size)
        {
            if (size < 1024)
                return size.ToString();
            if (size < 1024 * 1024)
                return String.Format("{0:F1}K", size / 1024.0);
            else if (size < 1024 * 1024 * 1024)
                return String.Format("{0:F1}M", size / 1048576.0);
            // Reached only at 1G and above, since every smaller size has already returned.
            if (size < 1024L * 1024L * 1024L * 1024L)
                return String.Format("{0:F1}G", size / 1073741824.0);
            else
                return String.Format("{0:F1}T", size / 1099511627776.0);

        }

        /// <summary>
        /// The guard tag is assigned before the no-cache tag is appended, so when both bits are set
        /// the suffix reads "GN".
        /// </summary>
        static string ProtectionFlags(uint protection)
        {
            string str = "";
            if ((protection & PAGE_GUARD) != 0)
                str = "G";
            if ((protection & PAGE_NOCACHE) != 0)
                str += "N";

            // Guard and no-cache are modifiers; removing them leaves the base protection that the
            // switch matches, for example 0x104 gives "rw-G".
            protection &= ~(PAGE_GUARD | PAGE_NOCACHE);

            switch (protection)
            {
                case PAGE_NOACCESS:
                    str = "---" + str;
                    break;
                case PAGE_READONLY:
                    str = "r--" + str;
                    break;
                case PAGE_READWRITE:
                    str = "rw-" + str;
                    break;
                case PAGE_WRITECOPY:
                    str = "rW-" + str;
                    break;
                case PAGE_EXECUTE:
                    str = "--x" + str;
                    break;
                case PAGE_EXECUTE_READ:
                    str = "r-x" + str;
                    break;
                case PAGE_EXECUTE_READWRITE:
                    str = "rwx" + str;
                    break;
                case PAGE_EXECUTE_WRITECOPY:
                    str = "rWx" + str;
                    break;
                // Any base value that is not exactly one known constant, including 0, prints "???"
                // followed by the modifier tags.
                default:
                    str = "???" + str;
                    break;
            }
            return str;
        }

        static string MemType(uint type)
        {
            switch (type)
            {
                case MEM_IMAGE:
                    return "Img";
                case MEM_MAPPED:
                    return "Map";
                case MEM_PRIVATE:
                    return "Prv";
                default:
                    return "???";
            }
        }
        #endregion

        /// <summary>
        /// Called once per region. The struct is passed by value, so a delegate gets its own copy
        /// and cannot change the walker's cursor.
        /// </summary>
        delegate void ProcessMapDelegate(MEMORY_BASIC_INFORMATION mbi);
        private static ProcessMapDelegate f;

        /// <summary>
        /// Walks the address space region by region from the first page upward, since address 0 is
        /// never mapped; VirtualQuery returns 0 past the last region, which ends the loop.
        /// </summary>
        private static void GenerateMemoryMap(ProcessMapDelegate pm)
        {
            // memInfo is reused on every pass of the loop, and each VirtualQuery call overwrites
            // it in full.
            SYSTEM_INFO sysInfo = new SYSTEM_INFO();
            MEMORY_BASIC_INFORMATION memInfo = new MEMORY_BASIC_INFORMATION();

            GetSystemInfo(ref sysInfo);

            ulong startAddress = sysInfo.dwPageSize;

            while (true)
            {
                // Marshal.SizeOf gives the struct's marshaled size, which tells VirtualQuery how
                // many bytes it may write into memInfo.
                int outLength = VirtualQuery(new UIntPtr(startAddress), ref memInfo, Marshal.SizeOf(memInfo));
                if (outLength == 0)
                    break;
                pm(memInfo);

                // The next query starts right after the current region, so each region is reported
                // exactly once.
                startAddress = memInfo.BaseAddress.ToUInt64() + (ulong)memInfo.RegionSize.ToInt64();
            }
        }

        private static string MBIFormatHeader
        {
            get
            {
                // The header uses the same widths as FormatMBI so the columns line up. The X
                // specifier has no effect on string arguments, so the names are only
                // right-aligned.
                return String.Format("{0,16:X} {1,16:X} {2,10} {3,5} {4,5} {5,4}",
                    "AllocAddress", "BaseAddress", "Size", "Prot", "State", "Type");
            }

        }

        private static string FormatMBI(MEMORY_BASIC_INFORMATION mbi)
        {
            // Addresses are printed in hexadecimal without a prefix, for example a base of 0x10000
            // prints as "10000", right-aligned in 16 characters.
            return String.Format("{0,16:X} {1,16:X} {2,10} {3,5} {4,5} {5,4}",
                    mbi.AllocationBase.ToUInt64(),
                    mbi.BaseAddress.ToUInt64(),
                    SizeStr(mbi.RegionSize.ToInt64()),
                    ProtectionFlags(mbi.Protect),
                    StateFlags(mbi.State),
                    MemType(mbi.Type));
        }

        /// <summary>
        /// Produces the same rows as PrintMemoryMap, but collects them into one string with CRLF
        /// line ends.
        /// </summary>
        public static string GetMemoryMap()
        {
            System.Text.StringBuilder map = new System.Text.StringBuilder();
            map.Append(MemoryUtils.MBIFormatHeader+"\r\n");
            // The delegate captures the local StringBuilder, so rows accumulate across every call
            // made during the walk.
            GenerateMemoryMap(delegate(MEMORY_BASIC_INFORMATION mbi)
                {
                    // Regions of 1MB or less are left out to keep the map short.
                    if (mbi.RegionSize.ToInt64() > 1048576) // 1MB+
                    {
                        map.Append(MemoryUtils.FormatMBI(mbi) + "\r\n");
                    }
                });
            return map.ToString();
        }
        /// <summary>
        /// Sends the header and then one trace message per qualifying region, using the same 1MB
        /// filter as GetMemoryMap.
        /// </summary>
        public static void PrintMemoryMap()
        {
            MiscUtils.TraceMsg(MBIFormatHeader);
            GenerateMemoryMap(delegate(MEMORY_BASIC_INFORMATION mbi)
            {
                if (mbi.RegionSize.ToInt64() > 1048576) // 1MB+
                {
                    MiscUtils.TraceMsg(MemoryUtils.FormatMBI(mbi));
                }
            });
        }

        /// <summary>
        /// Only free regions starting below 4GB count; returns 0 when none is found.
        /// </summary>
        public static long GetLargest32AddrBitMemoryBlockSize()
        {
            // Updated by the closure. Each free region is compared with the largest size seen so
            // far, so after the walk this holds the maximum, for example regions of 64MB, 900MB
            // and 300MB leave 900MB.
            long largestBlock = 0;
            GenerateMemoryMap(delegate(MEMORY_BASIC_INFORMATION mbi)
            {
                // State is tested as a mask, so a region counts here when its free bit is set.
                if ((mbi.State & MEM_FREE) != 0 &&
                    mbi.BaseAddress.ToUInt64() < uint.MaxValue &&
                    mbi.RegionSize.ToInt64() > largestBlock)
                {
                    largestBlock = mbi.RegionSize.ToInt64();
                }
            });
            return largestBlock;
        }
        /// <summary>
        /// False as soon as any region starts at or above 4GB; this walks the whole map on every
        /// read.
        /// </summary>
        public static bool ProcessHas32BitAddressSpace
        {
            get
            {
                bool has32BitSpace = true;
                // The captured flag only ever changes from true to false, and the walk still
                // visits every remaining region after that happens.
                GenerateMemoryMap(delegate(MEMORY_BASIC_INFORMATION mbi)
                {
                    if (mbi.BaseAddress.ToUInt64() >= 0x100000000) // 4GB
                    {
                        has32BitSpace = false;
                    }
                });
                return has32BitSpace;
            }
        }

        public static byte[] GetBiggestManagedByteArray()
        {
            byte[] bytes = null;


            return bytes;
        }

        /// <summary>
        /// Returns -1 when no array was obtained.
        /// </summary>
        public static int GetBiggestAllocatableSizeManaged()
        {
            // When an array is returned, only its length is kept. The reference is then dropped so
            // the memory can be reclaimed before the size is reported.
            byte[] bytes = GetBiggestManagedByteArray();

            if (bytes != null)
            {
                int size = bytes.Length;

                // Let the GC know that we have done something so that it will collect
                // resources.

                int gen = GC.GetGeneration(bytes);
                bytes = null;
                // Collecting the generation the array was last seen in, then waiting for
                // finalizers, lets that space be reclaimed before the method returns.
                GC.Collect(gen);
                GC.WaitForPendingFinalizers();

                return size;
            }

            return -1;
        }

        #region pinovoke structs and funcs
        /// <summary>
        /// Struct fields are laid out sequentially by default, so the field order must match the
        /// native structure VirtualQuery fills. The pointer-sized fields follow the bitness of the
        /// process.
        /// </summary>
        public struct MEMORY_BASIC_INFORMATION
        {
            public UIntPtr BaseAddress;
            public UIntPtr AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        /// <summary>
        /// Explicit offsets overlay dwOemId with the architecture and reserved words, in the same
        /// way as the native union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct PROCESSOR_INFO_UNION
        {
            [FieldOffset(0)]
            internal uint dwOemId;
            [FieldOffset(0)]
            internal ushort wProcessorArchitecture;
            [FieldOffset(2)]
            internal ushort wReserved;
        }
        /// <summary>
        /// Pointer-sized fields are declared UIntPtr, so the layout matches the native structure
        /// in a 32-bit and a 64-bit process; only dwPageSize is read here.
        /// </summary>
        public struct SYSTEM_INFO
        {
            internal PROCESSOR_INFO_UNION p;
            public uint dwPageSize;
            public UIntPtr lpMinimumApplicationAddress;
            public UIntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public uint wProcessorLevel;
            public uint wProcessorRevision;
        }

        /// <summary>
        /// Field order and sizes must match the native structure, because GlobalMemoryStatus writes
        /// into it directly through the out parameter.
        /// </summary>
        public struct MEMORYSTATUS
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public UIntPtr dwTotalPhys;
            public UIntPtr dwAvailPhys;
            public UIntPtr dwTotalPageFile;
            public UIntPtr dwAvailPageFile;
            public UIntPtr dwTotalVirtual;
            public UIntPtr dwAvailVirtual;
        }

        [DllImport("kernel32.dll", SetLastError=true, CharSet = CharSet.Auto)]
        internal static extern bool GlobalMemoryStatus([Out] out MEMORYSTATUS buffer);
        #endregion

        /// <summary>
        /// MEMORYSTATUS uses pointer-sized counters, so in a 32-bit process values above 4GB cannot
        /// be represented.
        /// </summary>
        public static MEMORYSTATUS GetMemoryStatus()
        {
            MEMORYSTATUS memStatus = new MEMORYSTATUS();
            // The structure is filled in place through the out parameter, and the filled copy is
            // returned by value.
            GlobalMemoryStatus(out memStatus);
            return memStatus;
        }
        
        
    }
}
