/*
 * Declares kernel32 bindings for loading a DLL, finding its exports by name or ordinal, releasing
 * it, and searching for a file on the path. RP1210Api uses LoadLibrary, GetProcAddress and
 * FreeLibrary to bind a driver's exports to delegates.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VDAValidationTool.RP1210
{
    class KernelFunctions
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string dllToLoad);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress([In] IntPtr hModule, [In, MarshalAs(UnmanagedType.LPStr)] string procedureName);

        /// <summary>
        /// Binds the same GetProcAddress export under a second name, so an integer ordinal can be
        /// passed instead of a procedure name.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddressOrdinal([In] IntPtr hModule, [In] int ordinalNumber);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary([In] IntPtr hModule);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SearchPath([In] IntPtr path, [In]StringBuilder fileName, StringBuilder ext, [In]int bufLen, [Out]StringBuilder buf, [In]IntPtr filePartPtr);
    }
}
