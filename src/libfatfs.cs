/*
 * Declares the native libfatfs.dll entry points with cdecl; callers treat an int result of 0 as
 * success. Program calls f_setrambuffer to make a pinned buffer the disk, then f_mount and f_mkfs
 * for drive 0, then f_mkdir, f_open, f_write and f_close. Paths are sent as ANSI strings, and each
 * IntPtr must stay pinned while used.
 */
using System;
using System.Runtime.InteropServices;

namespace TALRIRIX.Tools
{
    class libfatfs
    {
        [DllImport("libfatfs.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "f_mount")]
        public static extern int f_mount(byte u8Drive, IntPtr tu8FileSystemInfo);

        [DllImport("libfatfs.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "f_mkfs")]
        public static extern int f_mkfs(byte u8Drive, byte u8Partition, UInt32 u32AllocSize);

        [DllImport("libfatfs.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "f_setrambuffer")]
        public static extern int f_setrambuffer(IntPtr tu8Buffer, UInt64 u32BufferSize);

        /// <summary>
        /// The descriptor is a caller-owned block passed as a raw pointer; Program supplies a
        /// zeroed 600-byte array.
        /// </summary>
        [DllImport("libfatfs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "f_open")]
        public static extern int f_open(IntPtr tu8FileDesc, [MarshalAs(UnmanagedType.LPStr)] string strPath, byte u8Options);

        [DllImport("libfatfs.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "f_mkdir")]
        public static extern int f_mkdir([MarshalAs(UnmanagedType.LPStr)] string strPath);

        [DllImport("libfatfs.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "f_read")]
        public static extern int f_read(IntPtr tu8FileDesc, IntPtr tu8ReadBuffer, UInt32 u32ByteToRead, ref UInt32 u32ByteRead);

        [DllImport("libfatfs.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "f_write")]
        public static extern int f_write(IntPtr tu8FileDesc, IntPtr tu8WriteBuffer, UInt32 u32ByteToWrite, ref UInt32 u32ByteWrite);

        [DllImport("libfatfs.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "f_close")]
        public static extern int f_close(IntPtr tu8FileDesc);
    }
}
