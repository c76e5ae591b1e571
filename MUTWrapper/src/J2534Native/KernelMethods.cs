using System;
using System.Runtime.InteropServices;

namespace J2534Native
{
    /// <summary>
    /// Windows' loader calls. "kernel32" (not "kernel32.dll") so that Mono looks for a library
    /// of that name instead of mapping the calls into itself.
    /// </summary>
    internal static class KernelMethods
    {
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
