using System;
using System.IO;

namespace GnollHackM
{
    internal static class GHAvaloniaInstanceLock
    {
        /// <summary>
        /// HResult compared against 11 to tell "file locked by another process" from other I/O
        /// failures; any other error falls to the general catch.
        /// </summary>
        private const int LockHeldHResult = 11;

        private const string AlreadyRunningMessage = "GnollHack is already running. Close the other GnollHack window first.";

        // Keeps the lock file open (and therefore exclusively locked) for the
        // whole process lifetime; the lock is released when the process exits.
        private static FileStream _lock;

        /// <summary>
        /// Returns false only when another process holds the lock; every other failure lets startup
        /// continue without a lock.
        /// </summary>
        public static bool TryAcquire()
        {
            try
            {
                // FileShare.None makes a second open from another process fail while this stream
                // stays open in the static field.
                _lock = new FileStream(
                    Path.Combine(GHAvaloniaPaths.DataDirectory, "instance.lock"),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                return true;
            }
            catch (IOException ex) when (ex.HResult == LockHeldHResult)
            {
                // another instance owns the lock
                return false;
            }
            catch (Exception ex)
            {
                // lock directory unwritable etc. - don't block startup over it
                Console.Error.WriteLine("GHAvaloniaInstanceLock: " + ex.Message);
                // Returning true here means two instances can run when the lock file cannot be
                // created.
                return true;
            }
        }

        public static void ReportAlreadyRunning()
        {
            Console.Error.WriteLine(AlreadyRunningMessage);
            NativeLibraryPreflightLinux.ShowDialog(AlreadyRunningMessage);
        }
    }
}
