/*
 * Declares the Win32 GetNativeSystemInfo import from kernel32 and the SYSTEM_INFO struct that it
 * fills in.
 */
using System;
using System.Runtime.InteropServices;

namespace UtilizationLib
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order to match the native struct; the
        /// IntPtr and UIntPtr fields make its size follow the process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        /// <summary>
        /// The struct is passed by ref so the native call writes its fields into the caller's copy.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);
    }
}
