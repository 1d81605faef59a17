using Tmds.DBus.Protocol;
using Xunit;

namespace GnollHackM.Tests
{
    public class DesktopIntegrationTests
    {
        private static Exception IBusReply(string method) => new DBusErrorReplyException(
            "org.freedesktop.DBus.Error.UnknownMethod", "Method " + method + " is not implemented on interface org.freedesktop.IBus.Service");

        [Fact]
        public void OnlyTheIBusDestroyReplyIsNotAFailure()
        {
            Assert.True(GHIBusDestroyReplyFilter.IsIBusDestroyReply(IBusReply("Destroy")));
            Assert.False(GHIBusDestroyReplyFilter.IsIBusDestroyReply(IBusReply("FocusIn")));
            Assert.False(GHIBusDestroyReplyFilter.IsIBusDestroyReply(new InvalidOperationException(IBusReply("Destroy").Message)));

            // Where the program meets unobserved task exceptions, the reply alone is observed.
            UnobservedTaskExceptionEventArgs destroy = new UnobservedTaskExceptionEventArgs(new AggregateException(IBusReply("Destroy")));
            AvaloniaApp.OnUnobservedTaskException(null, destroy);
            Assert.True(destroy.Observed);
            UnobservedTaskExceptionEventArgs other = new UnobservedTaskExceptionEventArgs(new AggregateException(IBusReply("Destroy"), new IOException("disk")));
            AvaloniaApp.OnUnobservedTaskException(null, other);
            Assert.False(other.Observed);
        }
    }
}
