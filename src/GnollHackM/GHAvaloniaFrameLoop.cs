/*
 * Drives the client's per-frame work from Avalonia's animation-frame callbacks and gathers timing
 * statistics for periodic reports. Start stores the TopLevel and requests the first callback. Each
 * OnFrame requests the next one before doing anything else, so the chain continues until Stop
 * clears _running and a later callback declines to re-request. Each callback measures the delta
 * since the previous one and feeds it to the refresh-rate estimator only when NoteFrameSubmitted
 * was called in between. It may raise the render timer's DesiredFps through reflection and may
 * pulse the present keep-alive, then polls the gamepad and runs GHApp.OnPlatformFrame.
 * RecordGlDraw and RecordPresentSample add GL samples, and GetReport summarizes and clears every
 * sample buffer under _statsLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using GnollHackX;

namespace GnollHackM
{
    // Redraw cadence for the GnollHack client, running on Avalonia's render loop.
    public static class GHAvaloniaFrameLoop
    {
        public const int PresentSampleFrameInterval = 120;

        /// <summary>
        /// One delegate instance, reused for every RequestAnimationFrame call.
        /// </summary>
        private static readonly Action<TimeSpan> _onFrame = OnFrame;
        private static TopLevel _topLevel;
        /// <summary>
        /// Read at the start of each callback; once Stop clears it, the next callback returns
        /// without requesting another.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// True while a callback is pending, so Start never begins a second chain. If Stop and then
        /// Start happen before the pending callback fires, that callback sees _running true and
        /// simply continues.
        /// </summary>
        private static bool _frameRequested;
        /// <summary>
        /// Cleared on Start and whenever the loop stops, so the first delta after a restart is not
        /// measured across the idle gap.
        /// </summary>
        private static bool _hasLastFrameTime;
        private static bool _inFrameCallback;
        /// <summary>
        /// Set by NoteFrameSubmitted and consumed at the top of OnFrame; it tells whether the
        /// interval ending at this callback contained a submitted frame.
        /// </summary>
        private static bool _frameSubmitted;

        // Tick count of the last submit; used for the Steam keep-alive pulse pacing.
        private static long _lastSubmitTicks;
        /// <summary>
        /// Null disables pulsing; set through SetPresentKeepAlive.
        /// </summary>
        private static GHAvaloniaPresentKeepAlive _presentKeepAlive;
        /// <summary>
        /// Zero means no pulse has been sent since the keep-alive was last set.
        /// </summary>
        private static long _lastKeepAlivePulseTicks;

        // A pulse is sent only when neither a submit nor a pulse happened within this interval.
        private const double KeepAliveIntervalMs = 33;

        /// <summary>
        /// Receives only deltas from intervals in which a frame was submitted.
        /// </summary>
        private static readonly GHRefreshRateEstimator _estimator = new GHRefreshRateEstimator();
        /// <summary>
        /// Zero until the estimator first publishes a value; accessed through Volatile because
        /// other threads read it via EstimatedRefreshRate.
        /// </summary>
        private static float _estimatedRefreshRate;

        /// <summary>
        /// Each sample array holds at most this many values between two GetReport calls, and later
        /// samples are dropped. At 60 Hz, 4096 frame deltas cover about 68 seconds.
        /// </summary>
        private const int ReportCapacity = 4096;
        /// <summary>
        /// Guards every sample array and counter, the present sample baseline, _lastGlDrawTicks and
        /// the shared _reportScratch buffer.
        /// </summary>
        private static readonly object _statsLock = new object();
        private static readonly double[] _frameDeltasMs = new double[ReportCapacity];
        private static int _frameDeltaCount;
        /// <summary>
        /// Counts frame deltas whose interval had no submitted frame; these are also kept in
        /// _frameDeltasMs.
        /// </summary>
        private static int _unsubmittedFrameDeltaCount;
        /// <summary>
        /// Milliseconds of UST per buffer swap, derived in RecordPresentSample.
        /// </summary>
        private static readonly double[] _ustPerFrameMs = new double[ReportCapacity];
        private static int _presentSampleCount;
        /// <summary>
        /// Number of present samples whose MSC advance differed from their swap count.
        /// </summary>
        private static int _mscNotOneCount;
        /// <summary>
        /// Sum of the MSC-per-swap ratios; GetReport divides it by the sample count to get a mean.
        /// </summary>
        private static double _mscPerFrameSum;
        /// <summary>
        /// Sort buffer shared by every AppendStatistics call, so it may only be used while
        /// _statsLock is held.
        /// </summary>
        private static readonly double[] _reportScratch = new double[ReportCapacity];

        // Present timing sample state.
        private static bool _hasLastPresentSample;
        /// <summary>
        /// Baseline from the previous present sample; the next sample's deltas are taken against
        /// it.
        /// </summary>
        private static long _lastUst;
        private static long _lastMsc;
        private static long _lastSbc;

        private static readonly double[] _glDrawIntervalsMs = new double[ReportCapacity];
        private static int _glDrawIntervalCount;
        /// <summary>
        /// Zero until the first draw, so the first draw produces no interval.
        /// </summary>
        private static long _lastGlDrawTicks;
        private static readonly double[] _glPaintMs = new double[ReportCapacity];
        private static int _glPaintCount;
        private static readonly double[] _frameCallbackMs = new double[ReportCapacity];
        private static int _frameCallbackCount;
        private static readonly double[] _gamepadPollMs = new double[ReportCapacity];
        private static int _gamepadPollCount;

        /// <summary>
        /// Stored as an int so Volatile.Read/Write can be used; the property casts it to and from
        /// the enum.
        /// </summary>
        private static int _swapIntervalState;

        /// <summary>
        /// Cached by LookUpRenderTimer together with _desiredFpsProperty.
        /// </summary>
        private static object _renderTimer;
        private static PropertyInfo _desiredFpsProperty;
        /// <summary>
        /// Latches after the first reflection failure, so later adjustments stop.
        /// </summary>
        private static bool _renderTimerUnavailable;
        private static long _lastRenderTimerCheckTicks;
        private const int MaxRenderTimerFps = 240;

        private static TimeSpan _lastFrameTime;

        /// <summary>
        /// Cached tri-state: -1 means not yet determined, 0 means not vsync paced, 1 means paced.
        /// </summary>
        private static int _windowsTimerVsyncPaced = -1;

        public static bool IsInFrameCallback
        {
            get { return _inFrameCallback; }
        }

        public static GHSwapIntervalState SwapIntervalState
        {
            get { return (GHSwapIntervalState)Volatile.Read(ref _swapIntervalState); }
            set { Volatile.Write(ref _swapIntervalState, (int)value); }
        }

        public static float EstimatedRefreshRate
        {
            get { return Volatile.Read(ref _estimatedRefreshRate); }
        }

        /// <summary>
        /// A null TopLevel is ignored. A repeated Start replaces the TopLevel and resets delta
        /// tracking, but it requests a callback only if none is pending.
        /// </summary>
        public static void Start(TopLevel topLevel)
        {
            if (topLevel == null)
                return;
            if (!_gcConfigurationLogged)
            {
                _gcConfigurationLogged = true;
                LogGcConfiguration();
            }
            _topLevel = topLevel;
            _hasLastFrameTime = false;
            _running = true;
            if (!_frameRequested)
            {
                _frameRequested = true;
                topLevel.RequestAnimationFrame(_onFrame);
            }
        }

        public static void Stop()
        {
            _running = false;
        }

        private static void OnFrame(TimeSpan time)
        {
            // The submit flag is read and cleared before the early return, so a stale flag cannot
            // carry into a later run.
            bool submittedLastFrame = _frameSubmitted;
            _frameSubmitted = false;
            // Cleared first, so that if the loop stops here a later Start will request a callback
            // again.
            _frameRequested = false;

            var topLevel = _topLevel;
            if (!_running || topLevel == null)
            {
                _hasLastFrameTime = false;
                return;
            }

            // Requested before the work below, so the chain continues even if
            // GHApp.OnPlatformFrame throws out of this method.
            _frameRequested = true;
            topLevel.RequestAnimationFrame(_onFrame);
            MaybePulseKeepAlive(topLevel);

            if (_hasLastFrameTime)
            {
                double deltaMs = (time - _lastFrameTime).TotalMilliseconds;
                // Zero or negative deltas, from repeated or backwards timestamps, are dropped
                // entirely.
                if (deltaMs > 0)
                {
                    lock (_statsLock)
                    {
                        if (_frameDeltaCount < ReportCapacity)
                            _frameDeltasMs[_frameDeltaCount++] = deltaMs;
                        // For example, at 60 Hz with no drawing, each delta of about 16.7 ms is
                        // counted here but never reaches the estimator.
                        if (!submittedLastFrame)
                            _unsubmittedFrameDeltaCount++;
                    }
                    if (submittedLastFrame)
                        UpdateEstimate(deltaMs);
                }
            }
            _lastFrameTime = time;
            _hasLastFrameTime = true;

            // Runs after UpdateEstimate, so it sees any rate published in this same callback.
            MaybeAdjustRenderTimer();

            // The callback time covers both the gamepad poll and OnPlatformFrame; the poll is also
            // timed separately.
            long frameCallbackStart = Stopwatch.GetTimestamp();
            double pollMs = 0;
            _inFrameCallback = true;
            try
            {
                long pollStart = Stopwatch.GetTimestamp();
                try
                {
                    GHAvaloniaGamepad.OnFrame(pollStart);
                }
                catch (Exception)
                {
                    // GHAvaloniaGamepad logs and contains its own failures.
                }
                // Recorded even when the poll threw, because its exception is swallowed above.
                pollMs = (Stopwatch.GetTimestamp() - pollStart) * 1000.0 / Stopwatch.Frequency;
                // Passes 0 until the estimator has published a rate.
                GHApp.OnPlatformFrame(EstimatedRefreshRate);
            }
            finally
            {
                _inFrameCallback = false;
            }

            double frameCallbackMs = (Stopwatch.GetTimestamp() - frameCallbackStart) * 1000.0
                / Stopwatch.Frequency;
            lock (_statsLock)
            {
                if (_frameCallbackCount < ReportCapacity)
                    _frameCallbackMs[_frameCallbackCount++] = frameCallbackMs;
                if (_gamepadPollCount < ReportCapacity)
                    _gamepadPollMs[_gamepadPollCount++] = pollMs;
            }
        }

        /// <summary>
        /// The interval is measured between successive draw start timestamps in Stopwatch ticks. A
        /// negative paintMs records the interval only, with no paint sample.
        /// </summary>
        public static void RecordGlDraw(long drawStartTicks, double paintMs)
        {
            lock (_statsLock)
            {
                if (_lastGlDrawTicks != 0 && _glDrawIntervalCount < ReportCapacity)
                {
                    _glDrawIntervalsMs[_glDrawIntervalCount++] =
                        (drawStartTicks - _lastGlDrawTicks) * 1000.0 / Stopwatch.Frequency;
                }
                _lastGlDrawTicks = drawStartTicks;
                if (paintMs >= 0 && _glPaintCount < ReportCapacity)
                    _glPaintMs[_glPaintCount++] = paintMs;
            }
        }

        /// <summary>
        /// Marks that a frame was submitted since the last callback; the timestamp also defers the
        /// next keep-alive pulse.
        /// </summary>
        public static void NoteFrameSubmitted()
        {
            _frameSubmitted = true;
            _lastSubmitTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Resetting the pulse time lets the new keep-alive fire as soon as 33 ms have passed
        /// without a submit. Passing null disables pulsing.
        /// </summary>
        public static void SetPresentKeepAlive(GHAvaloniaPresentKeepAlive keepAlive)
        {
            _presentKeepAlive = keepAlive;
            _lastKeepAlivePulseTicks = 0;
        }

        // Keeps an eligible Steam OpenGL back buffer busy so Steam does not hit its
        // Present-throttling cap when it does not see the game preparing frames.
        private static void MaybePulseKeepAlive(TopLevel topLevel)
        {
            GHAvaloniaPresentKeepAlive keepAlive = _presentKeepAlive;
            if (keepAlive == null || !OperatingSystem.IsWindows() || GHApp.IsSuspended)
                return;
            Window window = topLevel as Window;
            if (window != null && window.WindowState == WindowState.Minimized)
                return;
            long now = Stopwatch.GetTimestamp();
            // The later of the last submit and the last pulse. For example, with the last submit
            // 40 ms ago and no recent pulse, 40 is not below 33, so a pulse goes out and the next
            // one waits another 33 ms.
            long lastPresentLike = Math.Max(_lastSubmitTicks, _lastKeepAlivePulseTicks);
            // Zero for both means nothing has been presented yet, so the first eligible callback
            // pulses immediately.
            if (lastPresentLike != 0
                && (now - lastPresentLike) * 1000.0 / Stopwatch.Frequency < KeepAliveIntervalMs)
                return;
            if (!GHAvaloniaSteamOverlay.IsPresent)
                return;

            // Stamped before Pulse, so a throwing pulse is still rate-limited to one attempt per
            // interval.
            _lastKeepAlivePulseTicks = now;
            try
            {
                keepAlive.Pulse();
            }
            catch (Exception)
            {
                // Retried at the next keep-alive interval.
            }
        }

        // Seeds the estimator with the monitor's reported rate and resets it whenever that
        // rate changes.
        public static void SetMonitorRefreshRate(int hz)
        {
            // Values of zero or below become 0. Setting the same rate again, say 144 twice,
            // returns early and keeps the estimator's history.
            int rate = hz > 0 ? hz : 0;
            if (rate == (int)_estimator.MonitorRefreshRate)
                return;
            _estimator.MonitorRefreshRate = rate;
            _estimator.Reset();
        }

        // On Windows, the DxgiConnection, WinUiCompositorConnection and
        // DirectCompositionConnection render timers are paced to vsync; other timers are not.
        // While the timer name is not yet known, the result stays undetermined.
        private static bool IsWindowsTimerVsyncPaced()
        {
            // While the timer name is still null, this returns false without caching, so later
            // calls read the name again.
            if (_windowsTimerVsyncPaced < 0)
            {
                if (!OperatingSystem.IsWindows())
                {
                    _windowsTimerVsyncPaced = 0;
                }
                else
                {
                    string timerName = AvaloniaDesktopProgram.WindowsRenderTimerName;
                    if (timerName == null)
                        return false;
                    bool paced = timerName == "DxgiConnection" || timerName == "WinUiCompositorConnection"
                        || timerName == "DirectCompositionConnection";
                    _windowsTimerVsyncPaced = paced ? 1 : 0;
                    GHApp.MaybeWriteGHLog("Avalonia frame loop: render timer " + timerName + ", "
                        + (paced ? "vsync paced" : "not vsync paced"));
                }
            }
            return _windowsTimerVsyncPaced == 1;
        }

        private static void UpdateEstimate(double deltaMs)
        {
            // Refreshed on every update, because the swap interval state can change while running.
            _estimator.VsyncPaced = SwapIntervalState == GHSwapIntervalState.Applied
                || IsWindowsTimerVsyncPaced();
            // Only when AddDelta reports a new published value is it copied out and announced.
            if (!_estimator.AddDelta(deltaMs))
                return;
            float value = _estimator.Published;
            Volatile.Write(ref _estimatedRefreshRate, value);
            // The display object, if one exists, is notified on the same thread as the frame
            // callback.
            GHAvaloniaDeviceDisplay.Current?.OnRefreshRateEstimated(value);
        }

        // Logged once, on the first Start.
        private static bool _gcConfigurationLogged;

        /// <summary>
        /// Logs only the GC configuration variables whose names contain Gen0, Concurrent or Server,
        /// ignoring case, sorted ordinally as name=value pairs. Any exception is reduced to a
        /// single log line.
        /// </summary>
        private static void LogGcConfiguration()
        {
            try
            {
                IReadOnlyDictionary<string, object> config =
                    System.GC.GetConfigurationVariables();
                var names = new List<string>();
                foreach (string name in config.Keys)
                {
                    if (name.IndexOf("Gen0", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Concurrent", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        names.Add(name);
                    }
                }
                names.Sort(StringComparer.Ordinal);
                var sb = new StringBuilder("GC configuration: ");
                if (names.Count == 0)
                    sb.Append("none reported");
                for (int i = 0; i < names.Count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.Append(names[i]).Append('=').Append(
                        Convert.ToString(config[names[i]], CultureInfo.InvariantCulture));
                }
                GHApp.MaybeWriteGHLog(sb.ToString());
            }
            catch (Exception ex)
            {
                GHApp.MaybeWriteGHLog("GC configuration unavailable: " + ex.Message);
            }
        }

        // Once the swap interval is applied, raises the render timer's DesiredFps to twice the
        // measured refresh rate, capped at MaxRenderTimerFps, whenever it is below 1.5 times
        // that rate. Avalonia has no public way to set this, so it goes through reflection;
        // any failure logs once and leaves the timer untouched.
        private static void MaybeAdjustRenderTimer()
        {
            // Worked examples: at a measured 60 Hz with DesiredFps 60, 60 < 90, so the target is
            // min(240, 120) = 120. At 144 Hz the target is min(240, 288) = 240. At 165 Hz with
            // DesiredFps already 240, 240 < 247.5, but the target of 240 is not greater, so
            // nothing changes.
            if (_renderTimerUnavailable)
                return;
            if (SwapIntervalState != GHSwapIntervalState.Applied)
                return;
            float measured = EstimatedRefreshRate;
            if (measured <= 0f)
                return;
            // Rechecked at most once a second, not every frame.
            long now = Stopwatch.GetTimestamp();
            // A zero timestamp means no check has happened yet, so the first eligible frame checks
            // at once.
            if (_lastRenderTimerCheckTicks != 0
                && now - _lastRenderTimerCheckTicks < Stopwatch.Frequency)
                return;
            _lastRenderTimerCheckTicks = now;
            try
            {
                // Resolved lazily on the first check. LookUpRenderTimer throws on any missing
                // piece, and the catch below then latches _renderTimerUnavailable.
                if (_desiredFpsProperty == null)
                    LookUpRenderTimer();
                // The unboxing cast relies on LookUpRenderTimer having verified that the property
                // type is int.
                int desiredFps = (int)_desiredFpsProperty.GetValue(_renderTimer);
                if (desiredFps < 1.5f * measured)
                {
                    int target = Math.Min(MaxRenderTimerFps, 2 * (int)Math.Round(measured));
                    if (target > desiredFps)
                    {
                        _desiredFpsProperty.SetValue(_renderTimer, target);
                        GHApp.MaybeWriteGHLog("Avalonia render timer: DesiredFps " + desiredFps
                            + " -> " + target + " (estimated refresh rate "
                            + measured.ToString("F2", CultureInfo.InvariantCulture) + " Hz)");
                    }
                }
            }
            catch (Exception ex)
            {
                _renderTimerUnavailable = true;
                // Reflection wraps exceptions thrown by the invoked member, so the inner exception
                // is logged when there is one.
                Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                GHApp.MaybeWriteGHLog("Avalonia render timer adjustment unavailable: "
                    + cause.GetType().Name + ": " + cause.Message);
            }
        }

        /// <summary>
        /// Walks AvaloniaLocator.Current, then GetService(IRenderLoop), then the loop's Timer and
        /// finally the timer's DesiredFps property. It prefers GetService declared on the resolver
        /// interface and falls back to the concrete type's method. Every failure throws, and both
        /// cache fields are assigned only at the end, so a partial lookup leaves
        /// _desiredFpsProperty null.
        /// </summary>
        private static void LookUpRenderTimer()
        {
            var locatorType = Type.GetType("Avalonia.AvaloniaLocator, Avalonia.Base", throwOnError: true);
            var current = locatorType.GetProperty("Current", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            if (current == null)
                throw new MissingMemberException("Avalonia.AvaloniaLocator", "Current");
            var resolver = current.GetValue(null);
            if (resolver == null)
                throw new InvalidOperationException("AvaloniaLocator.Current is null");
            var renderLoopType = Type.GetType("Avalonia.Rendering.IRenderLoop, Avalonia.Base", throwOnError: true);
            MethodInfo getService = null;
            var resolverType = Type.GetType("Avalonia.IAvaloniaDependencyResolver, Avalonia.Base", throwOnError: false);
            if (resolverType != null && resolverType.IsInstanceOfType(resolver))
            {
                getService = resolverType.GetMethod("GetService", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(Type) }, null);
            }
            if (getService == null)
            {
                getService = resolver.GetType().GetMethod("GetService", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(Type) }, null);
            }
            if (getService == null)
                throw new MissingMethodException(resolver.GetType().FullName, "GetService");
            var loop = getService.Invoke(resolver, new object[] { renderLoopType });
            if (loop == null)
                throw new InvalidOperationException("No IRenderLoop is registered");
            var timerProperty = loop.GetType().GetProperty("Timer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (timerProperty == null)
                throw new MissingMemberException(loop.GetType().FullName, "Timer");
            var timer = timerProperty.GetValue(loop);
            if (timer == null)
                throw new InvalidOperationException("The render loop has no timer");
            var desiredFps = timer.GetType().GetProperty("DesiredFps", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (desiredFps == null || desiredFps.PropertyType != typeof(int) || !desiredFps.CanRead || !desiredFps.CanWrite)
                throw new MissingMemberException(timer.GetType().FullName, "DesiredFps");
            _renderTimer = timer;
            _desiredFpsProperty = desiredFps;
        }

        /// <summary>
        /// Example: baseline (ust 1,000,000, msc 100, sbc 50), then a sample (1,033,333, 102, 52),
        /// gives 33,333 / 2 / 1000 = 16.667 ms per swap and an MSC per swap of 1, so it is not
        /// counted as not-one. The division by 1000 treats UST as microseconds.
        /// </summary>
        public static void RecordPresentSample(long ust, long msc, long sbc)
        {
            lock (_statsLock)
            {
                if (_hasLastPresentSample)
                {
                    long deltaMsc = msc - _lastMsc;
                    long deltaUst = ust - _lastUst;
                    long deltaSbc = sbc - _lastSbc;
                    // A sample with any non-positive delta, such as a counter reset or a repeated
                    // sample, is skipped, but it still becomes the new baseline below.
                    if (deltaMsc > 0 && deltaUst > 0 && deltaSbc > 0 && _presentSampleCount < ReportCapacity)
                    {
                        _ustPerFrameMs[_presentSampleCount++] =
                            deltaUst / (double)deltaSbc / 1000.0;
                        _mscPerFrameSum += deltaMsc / (double)deltaSbc;
                        if (deltaMsc != deltaSbc)
                            _mscNotOneCount++;
                    }
                }
                _lastUst = ust;
                _lastMsc = msc;
                _lastSbc = sbc;
                _hasLastPresentSample = true;
            }
        }

        // Logging only, not cadence control.
        public static string GetReport(out string glReport)
        {
            // Read once, so the header and the choice of the OML section use the same state.
            GHSwapIntervalState swapIntervalState = SwapIntervalState;
            var sb = new StringBuilder(200);
            var gl = new StringBuilder(240);
            sb.Append("Avalonia frame loop: EstimatedRefreshRate ")
                .Append(EstimatedRefreshRate.ToString("F2", CultureInfo.InvariantCulture)).Append(" Hz");
            gl.Append("Avalonia GL: SwapIntervalState ").Append(swapIntervalState);
            lock (_statsLock)
            {
                AppendStatistics(sb, "frame delta ms", _frameDeltasMs, _frameDeltaCount);
                sb.Append("; frame deltas without a submitted frame: "
                    + _unsubmittedFrameDeltaCount.ToString(CultureInfo.InvariantCulture));
                AppendStatistics(sb, "frame callback ms", _frameCallbackMs, _frameCallbackCount);
                AppendStatistics(sb, "gamepad poll ms", _gamepadPollMs, _gamepadPollCount);

                AppendStatistics(gl, "draw interval ms", _glDrawIntervalsMs, _glDrawIntervalCount);
                AppendStatistics(gl, "paint ms", _glPaintMs, _glPaintCount);
                // The OML present statistics appear only while the swap interval is applied.
                if (swapIntervalState == GHSwapIntervalState.Applied)
                {
                    AppendStatistics(gl, "OML UST per frame ms", _ustPerFrameMs, _presentSampleCount);
                    gl.Append("; OML MSC per frame: ");
                    if (_presentSampleCount > 0)
                    {
                        gl.Append("mean ").Append((_mscPerFrameSum / _presentSampleCount)
                            .ToString("F3", CultureInfo.InvariantCulture));
                        gl.Append(", not 1 in ").Append((100.0 * _mscNotOneCount / _presentSampleCount)
                            .ToString("F1", CultureInfo.InvariantCulture)).Append(" %");
                    }
                    else
                    {
                        gl.Append("no samples");
                    }
                }

                // Resetting only the counts is enough, because every reader is bounded by a count;
                // each report then covers the period since the previous one.
                _frameDeltaCount = 0;
                _unsubmittedFrameDeltaCount = 0;
                _frameCallbackCount = 0;
                _gamepadPollCount = 0;
                _glDrawIntervalCount = 0;
                _glPaintCount = 0;
                _presentSampleCount = 0;
                _mscNotOneCount = 0;
                _mscPerFrameSum = 0;
                // Timestamps and the last present sample carry across reports.
            }
            glReport = gl.ToString();
            return sb.ToString();
        }

        /// <summary>
        /// The mean uses the samples in their original order, and the percentiles use a sorted copy
        /// in _reportScratch. Every caller holds _statsLock, which this shared buffer requires.
        /// </summary>
        private static void AppendStatistics(StringBuilder sb, string name, double[] values, int count)
        {
            sb.Append("; ").Append(name).Append(": count ")
                .Append(count.ToString(CultureInfo.InvariantCulture));
            if (count <= 0)
                return;
            double sum = 0;
            for (int i = 0; i < count; i++)
                sum += values[i];
            Array.Copy(values, _reportScratch, count);
            Array.Sort(_reportScratch, 0, count);
            sb.Append(", mean ").Append((sum / count).ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(", p50 ").Append(Percentile(_reportScratch, count, 0.50).ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(", p95 ").Append(Percentile(_reportScratch, count, 0.95).ToString("F3", CultureInfo.InvariantCulture));
            sb.Append(", p99 ").Append(Percentile(_reportScratch, count, 0.99).ToString("F3", CultureInfo.InvariantCulture));
        }

        // Nearest-rank percentile over an already sorted prefix.
        private static double Percentile(double[] sorted, int count, double fraction)
        {
            // With count 10, p95 gives ceil(9.5) - 1 = 9, the largest value, and p50 gives ceil(5)
            // - 1 = 4, the fifth smallest. With count 1, every fraction maps to index 0.
            int index = (int)Math.Ceiling(fraction * count) - 1;
            if (index < 0)
                index = 0;
            else if (index >= count)
                index = count - 1;
            return sorted[index];
        }
    }
}
