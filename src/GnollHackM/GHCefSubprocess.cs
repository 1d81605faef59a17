using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using Xilium.CefGlue;

namespace GnollHackM
{
	/// <summary>
	/// Runs in CEF's child processes, which re-execute the application with a --type= switch.
	/// </summary>
	internal static class GHCefSubprocess
	{
		/// <summary>Switch through which the browser process passes its pid to children.</summary>
		public const string ParentPidSwitch = "gnollhack-parent-pid";

		/// <summary>How long a child waits after its parent exits before exiting itself.</summary>
		private const int ParentExitGraceMs = 3000;

		internal static bool IsSubprocess(string[] args)
		{
			if (args == null)
				return false;
			foreach (string a in args)
			{
				// CEF starts its child processes with a --type= switch, and the browser process
				// itself never has one.
				if (a != null && a.StartsWith("--type=", StringComparison.Ordinal))
					return true;
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int Run(string[] args)
		{
			try
			{
				// CEF expects argv[0] to be the executable, and the runtime's args do not include
				// it, so the array is shifted by one.
				string[] argv = new string[args.Length + 1];
				argv[0] = Environment.ProcessPath ?? "GnollHackM";
				Array.Copy(args, 0, argv, 1, args.Length);

				StartParentWatchdog(args);
				return ExecuteProcess(argv);
			}
			catch (Exception ex)
			{
				WriteError("GHCefSubprocess: " + ex);
				return 1;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int ExecuteProcess(string[] argv)
		{
			CefRuntime.Load();

			GHCefApp app = new GHCefApp(false);
			int exitCode = CefRuntime.ExecuteProcess(new CefMainArgs(argv), app, IntPtr.Zero);
			// Keeps the app and its handlers alive until ExecuteProcess returns, because native
			// code holds only raw pointers to them.
			GC.KeepAlive(app);

			// A non-negative code means CEF has finished this process.
			return exitCode >= 0 ? exitCode : 0;
		}

		/// <summary>
		/// A child whose parent has gone away (killed, crashed, debug run ended) could otherwise
		/// survive. The browser process passes its pid, and the child exits when that process goes away.
		/// </summary>
		private static void StartParentWatchdog(string[] args)
		{
			string prefix = "--" + ParentPidSwitch + "=";
			int parentPid = 0;
			foreach (string a in args)
			{
				if (a != null && a.StartsWith(prefix, StringComparison.Ordinal))
				{
					// If parsing fails, parentPid stays 0 and the watchdog is not started.
					int.TryParse(a.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out parentPid);
					break;
				}
			}
			if (parentPid <= 0)
			{
				WriteError("GHCefSubprocess: no --" + ParentPidSwitch + "; parent watchdog not started");
				return;
			}

			Thread watchdog = new Thread(() => WatchParent(parentPid));
			watchdog.Name = "GHCefParentWatchdog";
			// A background thread, so it never keeps the child alive after CEF returns normally.
			watchdog.IsBackground = true;
			watchdog.Start();
		}

		private static void WatchParent(int parentPid)
		{
			try
			{
				// ArgumentException means the process is already gone.
				try
				{
					// After a pid is reused, this can wait on an unrelated process; the exit then
					// comes only when that process ends.
					using (Process parent = Process.GetProcessById(parentPid))
						parent.WaitForExit();
				}
				catch (ArgumentException)
				{
				}

				// A short grace lets CEF's own teardown finish first.
				Thread.Sleep(ParentExitGraceMs);
				// Forces the exit even if CEF's own threads would keep the process running.
				Environment.Exit(0);
			}
			catch (Exception ex)
			{
				WriteError("GHCefSubprocess: parent watchdog failed: " + ex.Message);
			}
		}

		internal static void WriteError(string message)
		{
			try { Console.Error.WriteLine(message); }
			catch { }
		}
	}
}
