/*
 * Gives raw libc access for reading evdev nodes and for watching their directory through inotify.
 * Each import sets SetLastError, so the errno of a failed call can be read back through LastError.
 */
using System.Runtime.InteropServices;

namespace GnollHackM
{
    /// <summary>
    /// P/Invoke bindings to libc for raw reads of the Linux input device nodes
    /// under /dev/input.
    /// </summary>
    internal static class GHEvdevNative
    {
        private const string LibC = "libc";

        [DllImport(LibC, SetLastError = true, EntryPoint = "open")]
        public static extern int Open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);

        [DllImport(LibC, SetLastError = true, EntryPoint = "read")]
        public static extern nint Read(int fd, byte[] buffer, nuint count);

        [DllImport(LibC, SetLastError = true, EntryPoint = "close")]
        public static extern int Close(int fd);

        /// <summary>
        /// There are two overloads of the same symbol: this one passes a byte buffer for requests
        /// that fill a buffer, and the next passes an int by reference.
        /// </summary>
        [DllImport(LibC, SetLastError = true, EntryPoint = "ioctl")]
        public static extern int Ioctl(int fd, nuint request, byte[] argument);

        [DllImport(LibC, SetLastError = true, EntryPoint = "ioctl")]
        public static extern int Ioctl(int fd, nuint request, ref int argument);

        [DllImport(LibC, SetLastError = true, EntryPoint = "inotify_init1")]
        public static extern int InotifyInit1(int flags);

        [DllImport(LibC, SetLastError = true, EntryPoint = "inotify_add_watch")]
        public static extern int InotifyAddWatch(int fd, [MarshalAs(UnmanagedType.LPStr)] string path, uint mask);

        /// <summary>
        /// Read this right after the failing call, because a later P/Invoke with SetLastError
        /// overwrites it.
        /// </summary>
        public static int LastError => Marshal.GetLastPInvokeError();
    }
}
