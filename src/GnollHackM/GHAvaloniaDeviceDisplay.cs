/*
 * Keeps a cached copy of the display metrics for one tracked Avalonia window and publishes them as
 * MAUI DisplayInfo values. OnWindowOpened subscribes to the window's scaling, position and closed
 * events and to its Screens.Changed event. Each of these events re-reads the monitor refresh rate
 * and then the bounds, scaling and orientation of the screen the window is on. The metric fields
 * change only under _lock, and the snapshot is built inside the lock. MainDisplayInfoChanged is
 * raised outside the lock, on the Avalonia UI thread, and only when a value really differs. The
 * measured refresh rate arrives separately through OnRefreshRateEstimated, while the monitor's own
 * rate is kept in _monitorRefreshRate and passed on to GHAvaloniaFrameLoop.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GnollHackX;                       // GHApp
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;           // IDeviceDisplay, DisplayInfo, DisplayOrientation
using Microsoft.Maui.Graphics;          // Color, Rect
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;        // IConnectivity, NetworkAccess, ConnectionProfile
using Microsoft.Maui.Storage;           // Preferences, SecureStorage, FilePicker, FileResult

namespace GnollHackM
{
    /// <summary>
    /// Avalonia implementation of Microsoft.Maui.Devices.IDeviceDisplay.
    ///
    /// Data sources:
    ///
    ///   width/height    -> Screen.Bounds.Width/Height of the screen the window is on
    ///                      (or the primary screen).
    ///   density         -> Screen.Scaling, or 1.0 when it is not positive.
    ///   orientation     -> Screen.CurrentOrientation, else derived from the screen bounds.
    ///   refreshRate     -> reported through OnRefreshRateEstimated; 60 Hz until then.
    /// </summary>
    public sealed class GHAvaloniaDeviceDisplay : IDeviceDisplay
    {
        /// <summary>
        /// InstallEarly assigns this after the MAUI facades are set. Volatile reads and writes let
        /// other threads see the latest assigned instance.
        /// </summary>
        public static GHAvaloniaDeviceDisplay Current
        {
            get => Volatile.Read(ref _current);
            internal set => Volatile.Write(ref _current, value);
        }

        private static GHAvaloniaDeviceDisplay _current;
        public GHAvaloniaDeviceDisplay() { }

        /// <summary>
        /// Raised with a null sender, and the new snapshot travels in the event args. Raise always
        /// delivers it on the Avalonia UI thread.
        /// </summary>
        public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;

        // Guarded by _lock so it is safe to read from any thread.
        private double _width;
        private double _height;
        private double _density = 1.0;
        /// <summary>
        /// Stays at 60 Hz until OnRefreshRateEstimated reports a valid measurement.
        /// </summary>
        private float _refreshRate = 60f;
        private DisplayOrientation _orientation = DisplayOrientation.Landscape;
        private DisplayRotation _rotation = DisplayRotation.Rotation0;
        private bool _keepScreenOn;

        private readonly object _lock = new object();

        /// <summary>
        /// Called (from any thread) once a refresh interval has been measured.
        /// NaN / infinite / non-positive values are ignored.
        /// </summary>
        public void OnRefreshRateEstimated(float hz)
        {
            if (float.IsNaN(hz) || float.IsInfinity(hz) || hz <= 0f)
                return;

            DisplayInfo info;
            lock (_lock)
            {
                // A tolerance of 0.001 Hz absorbs measurement jitter: 59.9401 after 59.94 changes
                // nothing and raises no event.
                if (Math.Abs(_refreshRate - hz) < 0.001f)
                    return;

                _refreshRate = hz;
                // The snapshot is taken while the lock is held so its fields belong together, and
                // Raise runs after the lock is released so handlers never run while _lock is held.
                info = CreateDisplayInfo();
            }
            Raise(info);
        }
        /// <summary>
        /// These hold the window and the Screens object whose events are currently subscribed.
        /// DetachFromWindow unsubscribes and clears both.
        /// </summary>
        private Window _trackedWindow;
        private Screens _trackedScreens;

        public bool KeepScreenOn
        {
            get { lock (_lock) return _keepScreenOn; }
            set { lock (_lock) { _keepScreenOn = value; } }
        }

        // ----------------------------------------------------------------------------------
        // IDeviceDisplay
        // ----------------------------------------------------------------------------------

        public DisplayInfo MainDisplayInfo
        {
            get
            {
                // Each read builds a new DisplayInfo from the locked fields, so callers get a
                // consistent snapshot, never a live view.
                lock (_lock)
                    return CreateDisplayInfo();
            }
        }

        /// <summary>
        /// Starts tracking the window (and its screens) and refreshes the display information.
        /// </summary>
        public void OnWindowOpened(Window window)
        {
            if (window == null)
                return;

            // Reopening the same window skips re-subscribing, so the handlers are not attached
            // twice, but it still falls through to the forced refresh below.
            if (!ReferenceEquals(_trackedWindow, window))
            {
                // The previous window's handlers must be removed first, because only one window is
                // tracked at a time.
                DetachFromWindow();
                _trackedWindow = window;
                window.ScalingChanged += OnWindowScreenChanged;
                window.PositionChanged += OnWindowPositionChanged;
                window.Closed += OnWindowClosed;

                // If window.Screens throws, the screen-change subscription is dropped, while the
                // window events stay attached.
                try
                {
                    _trackedScreens = window.Screens;
                    if (_trackedScreens != null)
                        _trackedScreens.Changed += OnWindowScreenChanged;
                }
                catch (Exception) { _trackedScreens = null; }
            }

            // force: true re-queries the rate even when the monitor handle has not changed. The
            // geometry update follows and may raise its own event.
            UpdateMonitorRefreshRate(window, force: true);
            UpdateFromWindow(window);
        }

        private void UpdateFromWindow(Window window)
        {
            Screen screen = null;
            try
            {
                var screens = window.Screens;
                if (screens != null)
                    screen = screens.ScreenFromWindow(window) ?? screens.Primary;
            }
            catch (Exception) { return; }

            if (screen == null)
                return;

            double width  = screen.Bounds.Width;
            double height = screen.Bounds.Height;
            // A non-positive scaling is treated as 1.0, so density is always positive.
            double scale  = screen.Scaling > 0 ? screen.Scaling : 1.0;

            DisplayOrientation orientation;
            DisplayRotation rotation;
            // Each flipped orientation keeps its base orientation but reports a 180 or 270
            // rotation. Any other value infers the orientation from the bounds, so 1080x1920
            // becomes Portrait with Rotation0.
            switch (screen.CurrentOrientation)
            {
                case ScreenOrientation.Landscape:
                    orientation = DisplayOrientation.Landscape;
                    rotation = DisplayRotation.Rotation0;
                    break;
                case ScreenOrientation.Portrait:
                    orientation = DisplayOrientation.Portrait;
                    rotation = DisplayRotation.Rotation90;
                    break;
                case ScreenOrientation.LandscapeFlipped:
                    orientation = DisplayOrientation.Landscape;
                    rotation = DisplayRotation.Rotation180;
                    break;
                case ScreenOrientation.PortraitFlipped:
                    orientation = DisplayOrientation.Portrait;
                    rotation = DisplayRotation.Rotation270;
                    break;
                default:
                    orientation = height > width ? DisplayOrientation.Portrait : DisplayOrientation.Landscape;
                    rotation = DisplayRotation.Rotation0;
                    break;
            }

            DisplayInfo info;
            lock (_lock)
            {
                // An exact comparison: moving the window within the same screen leaves every value
                // equal, so no event is raised.
                if (_width == width && _height == height && _density == scale &&
                    _orientation == orientation && _rotation == rotation)
                {
                    return;
                }

                _width       = width;
                _height      = height;
                _density     = scale;
                _orientation = orientation;
                _rotation    = rotation;
                info         = CreateDisplayInfo();
            }

            Raise(info);
        }

        /// <summary>
        /// The last handle returned by GetMonitor. DetachFromWindow resets it to zero.
        /// </summary>
        private nint _monitor = IntPtr.Zero;
        private int _monitorRefreshRate;

        /// <summary>The refresh rate (Hz) of the monitor the window is on, or 0 if unknown.
        /// Atomic (Volatile.Read) because it is consumed by the frame loop thread.</summary>
        public int MonitorRefreshRate => Volatile.Read(ref _monitorRefreshRate);

        /// <summary>
        /// Only a position change passes force: false, which skips the rate lookup while the window
        /// stays on the same monitor. Even a forced lookup notifies the frame loop only when the
        /// rate differs. A rate of 0 is stored and forwarded but not logged.
        /// </summary>
        private void UpdateMonitorRefreshRate(Window window, bool force)
        {
            nint monitor = GHAvaloniaMonitorRefreshRate.GetMonitor(window);

            if (!force && monitor == _monitor)
                return;

            _monitor = monitor;
            int hz = GHAvaloniaMonitorRefreshRate.GetRefreshRate(monitor);

            if (hz == _monitorRefreshRate)
                return;

            Volatile.Write(ref _monitorRefreshRate, hz);
            GHAvaloniaFrameLoop.SetMonitorRefreshRate(hz);

            if (hz > 0)
                GHApp.MaybeWriteGHLog($"Avalonia display: monitor refresh rate {hz} Hz");
        }

        // ----------------------------------------------------------------------------------
        // Window / screen tracking
        // ----------------------------------------------------------------------------------

        private void OnWindowScreenChanged(object sender, EventArgs e)
        {
            // The field is read once, and after DetachFromWindow it is null, so late events are
            // ignored.
            var window = _trackedWindow;
            if (window != null)
            {
                UpdateMonitorRefreshRate(window, force: true);
                UpdateFromWindow(window);
            }
        }

        private void OnWindowPositionChanged(object sender, PixelPointEventArgs e)
        {
            var window = _trackedWindow;
            if (window != null)
            {
                UpdateMonitorRefreshRate(window, force: false);
                UpdateFromWindow(window);
            }
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // A closed event from any window other than the tracked one leaves tracking untouched.
            if (ReferenceEquals(sender, _trackedWindow))
                DetachFromWindow();
        }

        private void DetachFromWindow()
        {
            var window = _trackedWindow;
            if (window != null)
            {
                window.ScalingChanged -= OnWindowScreenChanged;
                window.PositionChanged -= OnWindowPositionChanged;
                window.Closed -= OnWindowClosed;
            }

            if (_trackedScreens != null)
            {
                // Errors while unsubscribing from Screens are ignored, so detaching always
                // finishes clearing the fields.
                try { _trackedScreens.Changed -= OnWindowScreenChanged; }
                catch (Exception) { }
            }

            _trackedWindow = null;
            _trackedScreens = null;
            _monitor = IntPtr.Zero;
        }

        private DisplayInfo CreateDisplayInfo()
        {
            // The refresh rate here is the estimated _refreshRate, not MonitorRefreshRate.
            return new DisplayInfo(_width, _height, _density, _orientation, _rotation, _refreshRate);
        }

        private void Raise(DisplayInfo info)
        {
            Dispatcher ui = Dispatcher.UIThread;
            // On the UI thread handlers run synchronously. From any other thread the call is
            // posted and runs later, so the caller does not wait for it.
            if (ui.CheckAccess())
                InvokeChanged(info);
            else
                ui.Post(() => InvokeChanged(info));
        }

        private void InvokeChanged(DisplayInfo info)
        {
            // The delegate is copied once, so a handler removed between the null check and the
            // call cannot cause a null invocation.
            var handler = MainDisplayInfoChanged;
            if (handler != null)
                handler(null, new DisplayInfoChangedEventArgs(info));
        }
    }
}
