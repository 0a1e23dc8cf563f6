using System;
using System.Runtime.InteropServices;

namespace Quarevel.Utils
{
    /// <summary>
    /// Named shared memory blocks (Win32 file mappings backed by the paging file).
    /// </summary>
    public static class SharedMemoryUtils
    {
        const uint PAGE_READWRITE = 4;
        const uint FILE_MAP_ALL_ACCESS = 0xF001F;
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr OpenFileMapping(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        public static IntPtr CreateSharedMemory(ulong size, string name)
        {
            // The 64-bit size is split into high and low 32-bit halves. For example, 0x140000000
            // bytes gives high 1 and low 0x40000000. The call returns IntPtr.Zero on failure, with
            // the reason in Marshal.GetLastWin32Error.
            return CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE, (uint)(size >> 32), (uint)size, name);
        }

        public static IntPtr AttachToSharedMemory(string name)
        {
            // This returns IntPtr.Zero when no mapping of that name exists.
            return OpenFileMapping(FILE_MAP_ALL_ACCESS, false, name);
        }

        public static IntPtr MapSharedMemory(IntPtr handle, ulong offset, ulong size)
        {
            // Win32 requires the offset to be a multiple of the system's allocation granularity. A
            // size of 0 maps to the end of the mapping.
            return MapViewOfFile(handle, FILE_MAP_ALL_ACCESS, (uint)(offset >> 32), (uint)offset, new UIntPtr(size));
        }

        public static void UnmapSharedMemory(IntPtr address)
        {
            // The Win32 result is not passed on, so failures go unnoticed here.
            UnmapViewOfFile(address);
        }

        public static void CloseSharedMemory(IntPtr handle)
        {
            CloseHandle(handle);
        }
    }
}
