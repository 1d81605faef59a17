/*
 * These tests check two Linux desktop helpers. One is the filter that treats IBus's error reply to
 * Destroy as harmless, both alone and where the program handles unobserved task exceptions. The
 * other is the desktop entry that Install writes for the AppImage path, with its escaping of Exec
 * and TryExec, which Remove then deletes.
 */
using Tmds.DBus.Protocol;
using Xunit;

namespace GnollHackM.Tests
{
    /// <summary>In the Essentials collection, which runs alone: the entry test sets APPIMAGE.</summary>
    [Collection("Essentials")]
    public class DesktopIntegrationTests
    {
        /// <summary>
        /// This builds the error reply IBus gives for a method it does not implement, and only the
        /// method name varies.
        /// </summary>
        private static Exception IBusReply(string method) => new DBusErrorReplyException(
            "org.freedesktop.DBus.Error.UnknownMethod", "Method " + method + " is not implemented on interface org.freedesktop.IBus.Service");

        [Fact]
        public void OnlyTheIBusDestroyReplyIsNotAFailure()
        {
            Assert.True(GHIBusDestroyReplyFilter.IsIBusDestroyReply(IBusReply("Destroy")));
            Assert.False(GHIBusDestroyReplyFilter.IsIBusDestroyReply(IBusReply("FocusIn")));
            // The same message inside another exception type is rejected, so the filter checks the
            // exception's type as well as its text.
            Assert.False(GHIBusDestroyReplyFilter.IsIBusDestroyReply(new InvalidOperationException(IBusReply("Destroy").Message)));

            // Where the program meets unobserved task exceptions, the reply alone is observed.
            UnobservedTaskExceptionEventArgs destroy = new UnobservedTaskExceptionEventArgs(new AggregateException(IBusReply("Destroy")));
            // An aggregate holding only the Destroy reply is marked observed. One that also holds
            // another exception stays unobserved.
            AvaloniaApp.OnUnobservedTaskException(null, destroy);
            Assert.True(destroy.Observed);
            UnobservedTaskExceptionEventArgs other = new UnobservedTaskExceptionEventArgs(new AggregateException(IBusReply("Destroy"), new IOException("disk")));
            AvaloniaApp.OnUnobservedTaskException(null, other);
            Assert.False(other.Observed);
        }

        [Fact]
        public void TheEntryQuotesTheAppImagePathAndRemoveTakesItAway()
        {
            string folder = Directory.CreateTempSubdirectory("gnh-appimage-").FullName;
            string appImage = Path.Combine(folder, @"My ""Games"" $HOME 100% \ GnollHack.AppImage");
            File.WriteAllText(appImage, "");
            // XDG_DATA_HOME must already be set, because Path.Combine throws on a null part.
            string entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "applications", "gnollhack-appimage.desktop");
            Environment.SetEnvironmentVariable("APPIMAGE", appImage);
            try
            {
                Assert.True(GHAvaloniaDesktopEntry.Install());
                string[] lines = File.ReadAllLines(entry);
                // Exec: quoted, with ", $ and \ escaped for the argument and again for the string; % doubled.
                Assert.Contains(@"Exec=""" + folder + @"/My \\""Games\\"" \\$HOME 100%% \\\\ GnollHack.AppImage""", lines);
                // TryExec: a plain string, only its backslashes escaped.
                Assert.Contains(@"TryExec=" + folder + @"/My ""Games"" $HOME 100% \\ GnollHack.AppImage", lines);
                Assert.True(GHAvaloniaDesktopEntry.IsInstalled);

                Assert.True(GHAvaloniaDesktopEntry.Remove());
                Assert.False(File.Exists(entry));
                Assert.False(GHAvaloniaDesktopEntry.IsInstalled);
            }
            finally
            {
                // APPIMAGE is process-wide, so it is cleared even when an assertion fails, before
                // other tests in the collection run.
                Environment.SetEnvironmentVariable("APPIMAGE", null);
            }
        }
    }
}
