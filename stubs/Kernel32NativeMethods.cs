// Stand-in for the Windows library loader of Google.Hpe.Utils, which is not available here:
// there is no kernel32, so libraries are loaded with dlopen from libc.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.SystemNative
{
    public sealed class Kernel32NativeMethods
    {
        private const int RtldNow = 2;

        public static Kernel32NativeMethods Instance { get; } = new Kernel32NativeMethods();

        /// <summary>Loads not yet freed, per handle; dlclose on a freed handle is undefined.</summary>
        private readonly Dictionary<IntPtr, int> _loads = new Dictionary<IntPtr, int>();

        /// <summary>Returns IntPtr.Zero when the library can't be loaded.</summary>
        public IntPtr LoadLibrary(string path)
        {
            IntPtr handle = dlopen(path, RtldNow);
            if (handle != IntPtr.Zero)
            {
                lock (_loads)
                {
                    _loads.TryGetValue(handle, out int count);
                    _loads[handle] = count + 1;
                }
            }

            return handle;
        }

        /// <summary>True once for each load of the handle, then false.</summary>
        public bool FreeLibrary(IntPtr handle)
        {
            lock (_loads)
            {
                if (!_loads.TryGetValue(handle, out int count) || count == 0)
                {
                    return false;
                }

                _loads[handle] = count - 1;
            }

            return dlclose(handle) == 0;
        }

        [DllImport("libc")]
        private static extern IntPtr dlopen(string path, int flags);

        [DllImport("libc")]
        private static extern int dlclose(IntPtr handle);
    }
}
