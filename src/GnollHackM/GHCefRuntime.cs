using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;
using Avalonia.Threading;
using GnollHackX;
using Xilium.CefGlue;

namespace GnollHackM
{
	/// <summary>
	/// Hosts CEF's browser process with windowless rendering. CEF's message pump is driven
	/// from the Avalonia UI thread.
	/// </summary>
	internal static class GHCefRuntime
	{
		/// <summary>
		/// Upper bound on any pump delay, so CEF is pumped at least about 30 times a second even
		/// when it asks for a longer wait, for example a request for 500 ms is clamped to 33 ms.
		/// </summary>
		private const long MaxPumpDelayMs = 33;
		private const int ShutdownWaitMs = 2000;
		private const int ShutdownPollMs = 10;
		private static readonly TimeSpan StatsInterval = TimeSpan.FromSeconds(10);

		private static volatile bool _initialized;
		private static volatile bool _failed;
		private static volatile bool _shutDown;
		private static GHCefApp _app;

		/// <summary>
		/// Cached delegates so the frequent immediate-post path does not allocate a new delegate on
		/// each call.
		/// </summary>
		private static readonly Action _scheduleImmediate = ScheduleImmediate;
		private static readonly Action _onPumpTimer = OnPumpTimer;
		private static int _immediatePosted;
		private static IDisposable _pumpTimer;
		private static bool _pumpActive;
		private static bool _pumpReentered;

		// Live controls, for timer registration and shutdown. Guarded by a lock so that shutdown
		// sees a consistent set.
		private static readonly object _registryLock = new object();
		private static readonly HashSet<GHCefWebViewControl> _controls = new HashSet<GHCefWebViewControl>();
		private static IDisposable _statsTimer;

		internal static bool IsInitialized { get { return _initialized; } }
		internal static bool HasFailed { get { return _failed; } }

		/// <summary>
		/// Initializes CEF on first use. Must be called on the Avalonia UI thread. No-op afterwards.
		/// </summary>
		internal static bool EnsureInitialized()
		{
			// Only one attempt is ever made; after a failure or a shutdown, later calls return
			// false without loading CEF again.
			if (_initialized)
				return true;
			if (_failed || _shutDown)
				return false;

			Log(GHCefEngine.DecisionReason);
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				LoadAndInitialize();
				_initialized = true;
				GHAvaloniaSentryNative.CheckHandlers("after CEF initialization");
				Log("GHCefRuntime: CEF " + GetChromeVersion() + " initialized in "
					+ sw.ElapsedMilliseconds.ToString() + " ms");
				return true;
			}
			catch (Exception ex)
			{
				_failed = true;
				Log("GHCefRuntime: CEF initialization failed after " + sw.ElapsedMilliseconds.ToString()
					+ " ms: " + ex.GetType().Name + ": " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Kept out of line so that CEF types are only touched when this method runs, not when
		/// EnsureInitialized is compiled.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void LoadAndInitialize()
		{
			string cefDir = Path.Combine(GHAvaloniaPaths.DataDirectory, "cef");
			Directory.CreateDirectory(cefDir);

			// The first handler records a start time and the last one logs what no resolver in
			// between found, so the order of these two registrations matters.
			AssemblyLoadContext.Default.ResolvingUnmanagedDll += OnResolvingUnmanagedDllFirst;
			try
			{
				// Loads libcef itself.
				CefRuntime.Load();
			}
			finally
			{
				// Registered after Load so that it runs after any resolvers added while libcef was
				// loading.
				AssemblyLoadContext.Default.ResolvingUnmanagedDll += OnResolvingUnmanagedDllLast;
			}

			// Settings that keep CEF off the platform's native message loop:
			//   multi_threaded_message_loop = 0  - only OnScheduleMessagePumpWork; no CEF UI thread
			//   external_message_pump      = 1  - DoMessageLoopWork is driven by our dispatcher
			//   windowless_rendering_enabled - OnPaint feeds an Avalonia control
			CefSettings settings = new CefSettings();
			settings.WindowlessRenderingEnabled = true;
			settings.MultiThreadedMessageLoop = false;
			settings.ExternalMessagePump = true;
			settings.NoSandbox = true;
			settings.DisableSignalHandlers = true;
			settings.RootCachePath = cefDir;
			settings.CachePath = cefDir;
			settings.ResourcesDirPath = AppContext.BaseDirectory;
			settings.LocalesDirPath = Path.Combine(AppContext.BaseDirectory, "locales");
			settings.LogFile = Path.Combine(cefDir, "cef_debug.log");
			settings.LogSeverity = (GHApp.DebugLogMessages ? CefLogSeverity.Info : CefLogSeverity.Warning);
			settings.BackgroundColor = new CefColor(255, 18, 18, 18);
			// No cookie persistence.
			settings.PersistSessionCookies = false;

			// CEF expects the executable path as argv[0].
			string exe = Environment.ProcessPath ?? "GnollHackM";
			string[] argv = { exe, "--disable-in-process-stack-traces" };

			// Stored in a static field so that the app object stays reachable for as long as CEF
			// holds pointers to it.
			_app = new GHCefApp(true);
			CefRuntime.Initialize(new CefMainArgs(argv), settings, _app, IntPtr.Zero);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string GetChromeVersion()
		{
			try { return CefRuntime.ChromeVersion; }
			catch { return "(unknown version)"; }
		}

		/// <summary>
		/// CEF asked for message-pump work. May arrive from another thread, so hop to the
		/// Avalonia thread, which owns CEF's external message pump.
		/// </summary>
		internal static void OnScheduleMessagePumpWork(long delayMs)
		{
			if (_shutDown)
				return;

			if (delayMs <= 0)
			{
				// Merges bursts of immediate requests into a single posted callback, and
				// ScheduleImmediate clears the flag before it pumps so that new requests can post
				// again.
				if (Interlocked.Exchange(ref _immediatePosted, 1) != 0)
					return;
				Dispatcher.UIThread.Post(_scheduleImmediate, DispatcherPriority.Default);
				return;
			}
			// Delayed requests are never merged; each one replaces the pending timer when it runs
			// on the UI thread.
			Dispatcher.UIThread.Post(
				() => Schedule(delayMs),
				DispatcherPriority.Default);
		}

		private static void ScheduleImmediate()
		{
			Interlocked.Exchange(ref _immediatePosted, 0);
			Schedule(0);
		}

		private static void Schedule(long delayMs)
		{
			try
			{
				if (_shutDown || !_initialized)
					return;

				// At most one pump timer is pending, and a newer request always cancels the older
				// one.
				StopPumpTimer();
				if (delayMs <= 0)
					DoWork();
				else
					_pumpTimer = DispatcherTimer.RunOnce(
						_onPumpTimer,
						TimeSpan.FromMilliseconds(Math.Min(delayMs, MaxPumpDelayMs)),
						DispatcherPriority.Default);
			}
			catch (Exception ex)
			{
				Log("GHCefRuntime: cannot schedule message pump work: " + ex.Message);
			}
		}

		private static void OnPumpTimer()
		{
			_pumpTimer = null;
			DoWork();
		}

		private static void StopPumpTimer()
		{
			IDisposable timer = _pumpTimer;
			_pumpTimer = null;
			if (timer != null)
				timer.Dispose();
		}

		private static void DoWork()
		{
			try
			{
				if (_shutDown || !_initialized)
					return;

				// DoMessageLoopWork can call back into the pump on the same thread; the nested
				// call is only recorded here and replayed after the outer call returns, so CEF is
				// never reentered.
				if (_pumpActive)
				{
					_pumpReentered = true;
					return;
				}

				_pumpReentered = false;
				_pumpActive = true;
				try
				{
					DoMessageLoopWork();
				}
				finally
				{
					_pumpActive = false;
				}

				// A nested request was dropped during the pump, so one is posted now; posting it
				// instead of calling DoWork directly keeps the stack from growing.
				if (_pumpReentered)
				{
					_pumpReentered = false;
					// Process pending CEF work promptly, without recursing.
					OnScheduleMessagePumpWork(0);
				}
				else if (_pumpTimer == null && !_shutDown)
				{
					_pumpTimer = DispatcherTimer.RunOnce(
						_onPumpTimer,
						TimeSpan.FromMilliseconds(MaxPumpDelayMs),
						DispatcherPriority.Default);
				}
			}
			catch (Exception ex)
			{
				Log("GHCefRuntime: message pump work failed: " + ex.Message);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void DoMessageLoopWork()
		{
			CefRuntime.DoMessageLoopWork();
		}

		// ---------------- Registry of live controls ----------------

		internal static void Register(GHCefWebViewControl control)
		{
			if (control == null)
				return;
			lock (_registryLock)
				_controls.Add(control);
			StartStatsTimer();
		}

		internal static void Unregister(GHCefWebViewControl control)
		{
			if (control == null)
				return;
			lock (_registryLock)
				_controls.Remove(control);
		}

		/// <summary>
		/// Returns a snapshot so callers can iterate while controls register or unregister, for
		/// example when CloseBrowser unregisters.
		/// </summary>
		private static GHCefWebViewControl[] GetControls()
		{
			lock (_registryLock)
			{
				GHCefWebViewControl[] arr = new GHCefWebViewControl[_controls.Count];
				_controls.CopyTo(arr);
				return arr;
			}
		}

		/// <summary>Requests that every browser close. Non-blocking.</summary>
		internal static void CloseAllBrowsers()
		{
			foreach (GHCefWebViewControl c in GetControls())
			{
				try { c.CloseBrowser(); }
				catch (Exception ex) { Log("GHCefRuntime: cannot close a browser: " + ex.Message); }
			}
		}

		/// <summary>
		/// Asks live browsers to close without loading, initializing or pumping CEF.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void CloseAllBrowsersIfInitialized()
		{
			if (!_initialized || _shutDown)
				return;
			CloseAllBrowsers();
		}

		/// <summary>
		/// Shuts CEF down if it was initialized.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void ShutdownIfInitialized()
		{
			if (!_initialized)
				return;
			try { Shutdown(); }
			catch (Exception ex) { WriteError("GHCefRuntime: shutdown failed: " + ex); }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Shutdown()
		{
			// Once this flag is set the dispatcher no longer pumps CEF and log messages go to stderr.
			_shutDown = true;
			WriteError("GHCefRuntime: shutting down CEF");
			CloseAllBrowsers();

			// Pump CEF while waiting for the browsers to report closed.
			Stopwatch sw = Stopwatch.StartNew();
			bool browsersClosed = false;
			int lastBrowserCount = 0;
			// Polls every ShutdownPollMs for up to ShutdownWaitMs, which is about 200 rounds,
			// until every control has unregistered.
			while (true)
			{
				try { CefRuntime.DoMessageLoopWork(); }
				catch (Exception ex) { WriteError("GHCefRuntime: message pump work failed during shutdown: " + ex.Message); }

				GHCefWebViewControl[] remaining = GetControls();
				lastBrowserCount = 0;
				foreach (GHCefWebViewControl c in remaining)
				{
					if (c.HasBrowser)
						lastBrowserCount++;
				}
				// Completion depends on the registry being empty; HasBrowser is only counted for
				// the log message.
				if (remaining.Length == 0)
				{
					browsersClosed = true;
					break;
				}
				if (sw.ElapsedMilliseconds >= ShutdownWaitMs)
					break;
				System.Threading.Thread.Sleep(ShutdownPollMs);
			}

			// CefRuntime.Shutdown is skipped while any browser remains registered, so the process
			// exits without it.
			if (!browsersClosed)
			{
				WriteError("GHCefRuntime: " + lastBrowserCount.ToString() + " browser(s) still open after "
					+ sw.ElapsedMilliseconds.ToString() + " ms; CEF shutdown skipped");
				return;
			}
			WriteError("GHCefRuntime: browsers closed in " + sw.ElapsedMilliseconds.ToString() + " ms");

			// Do not null _app anywhere: CEF stores only raw pointers, and once Shutdown has been
			// called a collected managed app would leave dangling unmanaged pointers behind.
			try
			{
				// Shutdown is reached only once, because _shutDown makes any later
				// EnsureInitialized return false.
				CefRuntime.Shutdown(false);
				WriteError("GHCefRuntime: CEF shut down");
			}
			catch (Exception ex) { WriteError("GHCefRuntime: CEF shutdown failed: " + ex); }
		}

		// ---------------- Periodic statistics (diagnostic) ----------------

		private static void StartStatsTimer()
		{
			try
			{
				if (_statsTimer != null || _shutDown || !GHApp.DebugLogMessages)
					return;
				_statsTimer = DispatcherTimer.Run(OnStatsTimer, StatsInterval, DispatcherPriority.Background);
			}
			catch (Exception ex)
			{
				Log("GHCefRuntime: cannot start the statistics timer: " + ex.Message);
			}
		}

		private static bool OnStatsTimer()
		{
			try
			{
				GHCefWebViewControl[] controls = GetControls();
				// Returning false stops the repeating timer, and clearing the field lets a later
				// Register start it again.
				if (controls.Length == 0 || _shutDown || !GHApp.DebugLogMessages)
				{
					_statsTimer = null;
					return false;
				}

				int browsers = 0;
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (int i = 0; i < controls.Length; i++)
				{
					GHCefWebViewControl c = controls[i];
					if (c.HasBrowser)
						browsers++;
					sb.Append("; [");
					sb.Append(i);
					sb.Append("] ");
					// Each control's counters are reset here, so every line covers one
					// StatsInterval.
					sb.Append(c.GetStatsAndReset());
				}
				Log("GHCefRuntime: " + browsers.ToString() + " live browser(s)" + sb.ToString());
				return true;
			}
			catch (Exception ex)
			{
				Log("GHCefRuntime: statistics failed: " + ex.Message);
				_statsTimer = null;
				return false;
			}
		}

		// Times native library resolution and logs libraries that no resolver found.
		[ThreadStatic] private static long _resolveStartTimestamp;
		[ThreadStatic] private static bool _inResolverLog;

		private static IntPtr OnResolvingUnmanagedDllFirst(Assembly assembly, string libraryName)
		{
			_resolveStartTimestamp = Stopwatch.GetTimestamp();
			return IntPtr.Zero;
		}

		private static IntPtr OnResolvingUnmanagedDllLast(Assembly assembly, string libraryName)
		{
			// Guards against recursion in case logging itself triggers a native library resolution
			// on this thread.
			if (_inResolverLog)
				return IntPtr.Zero;
			_inResolverLog = true;
			try
			{
				long startTimestamp = _resolveStartTimestamp;
				// A timestamp of zero means the First handler did not run for this lookup on this
				// thread, and then -1 is logged.
				double elapsedMs = startTimestamp == 0L
					? -1.0
					: (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
				string message = "GHCefRuntime: native library '" + libraryName + "' unresolved"
					+ (assembly != null ? " for " + assembly.GetName().Name : "")
					+ "; resolver scan " + elapsedMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
				Log(message);
			}
			catch
			{
			}
			finally
			{
				_resolveStartTimestamp = 0L;
				_inResolverLog = false;
			}
			return IntPtr.Zero;
		}

		internal static void Log(string message)
		{
			if (_shutDown)
			{
				// While shutting down, write straight to stderr.
				WriteError(message);
				return;
			}
			// If the game log throws, the message goes to stderr instead of being lost.
			try { GHApp.MaybeWriteGHLog(message); }
			catch { WriteError(message); }
		}

		private static void WriteError(string message)
		{
			try { Console.Error.WriteLine(message); }
			catch { }
		}
	}
}
