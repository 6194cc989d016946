/*
 * Declares native memory-copy, memory-fill and console functions through P/Invoke, and outside
 * Windows points msvcrt.dll at libc.so.6 so MemSet still resolves.
 */
using System;
using System.Runtime.InteropServices;

namespace CyroTec
{
    public static class WinAPI
    {
        // Off Windows, msvcrt.dll's memset is taken from libc.
        static WinAPI()
        {
            // The resolver covers the whole assembly, and returning IntPtr.Zero for other names
            // leaves them to the runtime's default lookup.
            if (!OperatingSystem.IsWindows())
                NativeLibrary.SetDllImportResolver(typeof(WinAPI).Assembly,
                    (name, asm, path) => name == "msvcrt.dll" ? NativeLibrary.Load("libc.so.6") : IntPtr.Zero);
        }

        /// <summary>
        /// RtlMoveMemory copies size bytes and allows source and destination to overlap.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void MoveMemory(IntPtr dest, IntPtr src, Int32 size);

        /// <summary>
        /// memsert와 같은 기능을 수행함.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr MemSet(IntPtr dest, int c, UIntPtr count);

        [DllImport("kernel32.dll")]
        public static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        public static extern bool FreeConsole();
    }
}
