/*
 * Recognises one specific D-Bus error, "Destroy not implemented on the IBus service", by matching
 * the exception's type name and exact message, so callers can filter it out.
 */
using System;

namespace GnollHackM
{
    internal static class GHIBusDestroyReplyFilter
    {
        private const string ReplyTypeName = "Tmds.DBus.Protocol.DBusErrorReplyException";
        private const string ReplyMessage =
            "org.freedesktop.DBus.Error.UnknownMethod: Method Destroy is not implemented on interface org.freedesktop.IBus.Service";

        public static bool IsIBusDestroyReply(Exception exception)
        {
            // Comparing the type by its full-name string needs no compile-time reference to the
            // D-Bus library. Both checks are exact ordinal matches, so any other text fails.
            return exception != null
                && exception.GetType().FullName == ReplyTypeName
                && exception.Message == ReplyMessage;
        }
    }
}
