using System;
using System.Globalization;
using Xilium.CefGlue;

namespace GnollHackM
{
    /// <summary>
    /// The browser process handler: hands CEF's requests for message pump work to GHCefRuntime and
    /// gives every child process the pid of this process, which GHCefSubprocess's watchdog reads.
    /// </summary>
    internal sealed class GHCefBrowserProcessHandler : CefBrowserProcessHandler
    {
        protected override void OnScheduleMessagePumpWork(long delayMs)
        {
            GHCefRuntime.OnScheduleMessagePumpWork(delayMs);
        }

        protected override void OnBeforeChildProcessLaunch(CefCommandLine commandLine)
        {
            try
            {
                commandLine.AppendSwitch(GHCefSubprocess.ParentPidSwitch, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Log("GHCefBrowserProcessHandler: cannot pass the parent pid: " + ex.Message);
            }
        }

        internal static void Log(string message)
        {
            GHCefRuntime.Log(message);
        }
    }
}
