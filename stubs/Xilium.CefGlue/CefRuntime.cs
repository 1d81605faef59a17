// Stand-in for Xilium.CefGlue (the .NET bindings of the Chromium Embedded Framework), which no
// registry here serves. CEF is a browser engine and is not rebuilt: like the real bindings on a
// machine without libcef, CefRuntime.Load fails and says why, so the program falls back to the
// native web view. This file: the runtime, its settings, the app and its process handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Xilium.CefGlue
{
    public static class CefRuntime
    {
        /// <summary>
        /// Loads libcef. Always fails here: the message says whether libcef is absent from this
        /// machine or present but out of reach of this stand-in, which has no bindings to it.
        /// </summary>
        public static void Load()
        {
            string fileName = OperatingSystem.IsWindows() ? "libcef.dll" : OperatingSystem.IsMacOS() ? "Chromium Embedded Framework" : "libcef.so";
            string local = Path.Combine(AppContext.BaseDirectory, fileName);
            string found = File.Exists(local) ? local : null;
            if (found == null && NativeLibrary.TryLoad(fileName, out IntPtr handle))
            {
                NativeLibrary.Free(handle);
                found = fileName + " (library search path)";
            }
            if (found == null)
                throw new DllNotFoundException("CEF runtime is not present on this machine: " + fileName + " is neither in " + AppContext.BaseDirectory + " nor on the library search path");
            throw new DllNotFoundException("CEF runtime found at " + found + ", but this build carries the CefGlue stand-in, which has no bindings to it");
        }

        public static string ChromeVersion => throw NotLoaded();

        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo) => throw NotLoaded();

        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application, IntPtr windowsSandboxInfo) => throw NotLoaded();

        public static void DoMessageLoopWork() => throw NotLoaded();

        public static void Shutdown(bool force) => throw NotLoaded();

        internal static Exception NotLoaded() => new InvalidOperationException("CEF runtime is not loaded");
    }

    public sealed class CefMainArgs
    {
        public CefMainArgs(string[] args)
        {
            Args = args ?? Array.Empty<string>();
        }

        public string[] Args { get; }
    }

    public enum CefLogSeverity
    {
        Default,
        Verbose,
        Info,
        Warning,
        Error,
        Fatal,
        Disable = 99,
    }

    public struct CefColor
    {
        public CefColor(byte alpha, byte red, byte green, byte blue)
        {
            A = alpha;
            R = red;
            G = green;
            B = blue;
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
    }

    public sealed class CefSettings
    {
        public bool WindowlessRenderingEnabled { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public bool ExternalMessagePump { get; set; }
        public bool NoSandbox { get; set; }
        public bool DisableSignalHandlers { get; set; }
        public string RootCachePath { get; set; }
        public string CachePath { get; set; }
        public string ResourcesDirPath { get; set; }
        public string LocalesDirPath { get; set; }
        public string LogFile { get; set; }
        public CefLogSeverity LogSeverity { get; set; }
        public CefColor BackgroundColor { get; set; }
        public bool PersistSessionCookies { get; set; }
    }

    /// <summary>A command line of switches, as CEF hands it to the app before a process starts.</summary>
    public sealed class CefCommandLine
    {
        private readonly List<KeyValuePair<string, string>> _switches = new List<KeyValuePair<string, string>>();

        public static CefCommandLine Create() => new CefCommandLine();

        public void AppendSwitch(string name) => _switches.Add(new KeyValuePair<string, string>(name, null));

        public void AppendSwitch(string name, string value) => _switches.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>The switches as arguments: --name or --name=value.</summary>
        public string[] GetArgv()
        {
            List<string> argv = new List<string>();
            foreach (KeyValuePair<string, string> s in _switches)
                argv.Add("--" + s.Key + (s.Value == null ? "" : "=" + s.Value));
            return argv.ToArray();
        }
    }

    public abstract class CefApp
    {
        protected virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
        }

        protected virtual CefBrowserProcessHandler GetBrowserProcessHandler() => null;

        protected virtual CefRenderProcessHandler GetRenderProcessHandler() => null;
    }

    public abstract class CefBrowserProcessHandler
    {
        protected virtual void OnScheduleMessagePumpWork(long delayMs)
        {
        }

        protected virtual void OnBeforeChildProcessLaunch(CefCommandLine commandLine)
        {
        }
    }

    public abstract class CefRenderProcessHandler
    {
        protected virtual void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        protected virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message) => false;
    }

    /// <summary>
    /// Releases the native references made while it is open. The stand-in makes none, so there is
    /// nothing to release.
    /// </summary>
    public sealed class CefObjectTracker : IDisposable
    {
        public static CefObjectTracker StartTracking() => new CefObjectTracker();

        public void Dispose()
        {
        }
    }
}
