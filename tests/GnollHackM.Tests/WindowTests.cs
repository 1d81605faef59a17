/*
 * Tests the Avalonia side of the main window. It covers the MAUI SKGLView mapped to
 * GHAvaloniaGLControl with its painting and touch, the frame loop's refresh estimate and text
 * report, the present-timing statistics, GHRefreshRateEstimator, the keyboard mapping into
 * GHKeyPress values, and the focus guard. UI work runs inside GamepadTestUi.Run, and Wait polls
 * the UI thread between such blocks while a shown window renders. Much of the state touched is
 * static on GHApp and the frame loop, so tests restore it in finally blocks. They share the
 * GHGamepadService collection, which keeps them from running in parallel with the gamepad tests.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using GnollHackX;
using GnollHackX.Performance;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Xunit;
using Border = Avalonia.Controls.Border;
using Button = Avalonia.Controls.Button;
using Dispatcher = Avalonia.Threading.Dispatcher;
using Grid = Avalonia.Controls.Grid;
using Point = Avalonia.Point;
using Pointer = Avalonia.Input.Pointer;
using Rect = Avalonia.Rect;
using RoutedEventArgs = Avalonia.Interactivity.RoutedEventArgs;
using Size = Avalonia.Size;
using Window = Avalonia.Controls.Window;

namespace GnollHackM.Tests
{
    /// <summary>The main window's parts: the game canvas, the frame loop, the keyboard and the focus guard.</summary>
    [Collection("GHGamepadService")]
    public class WindowTests
    {
        /// <summary>The main canvas as the program makes it: its MAUI app's handler for SKGLView.</summary>
        private static GHAvaloniaGLControl MainCanvas(SKGLView canvas)
        {
            // The canvas is registered as main before it is mapped through the program's services.
            // The result must be a GHAvaloniaGLControl, and each test later clears the
            // registration with SetMainCanvas(null).
            MauiApp app = ProgramMauiApp.Built;
            GHApp.SetMainCanvas(canvas);
            return Assert.IsType<GHAvaloniaGLControl>(canvas.ToPlatform(new MauiContext(app.Services)));
        }

        private static void Wait(Func<bool> done)
        {
            // At most 100 checks 100 ms apart, about ten seconds. On timeout it returns silently,
            // leaving the failure to the assertions that follow.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
        }

        private static void Press(Control control, IPointer pointer)
        {
            // Raises only a left-button press at (5,5), never a release, so each call leaves a
            // gesture open.
            control.RaiseEvent(new PointerPressedEventArgs(control, pointer, control, new Point(5, 5), 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        }

        [Fact]
        public void CanvasPaintsEachPlatformFrameInRasterModeAndCancelsAnOrphanedPress()
        {
            GamepadTestUi.Run(() =>
            {
                var touches = new List<SKTouchAction>();
                long paintedFrame = -1;
                var canvas = new SKGLView { EnableTouchEvents = true };
                canvas.Touch += (sender, e) => touches.Add(e.ActionType);
                canvas.PaintSurface += (sender, e) => paintedFrame = GHFrameTimeline.PaintingFrameId;
                GHAvaloniaGLControl control = MainCanvas(canvas);
                // Measure and Arrange give the control a 40 x 30 size without a window, which the
                // bitmap render below needs.
                control.Measure(new Size(40, 30));
                control.Arrange(new Rect(0, 0, 40, 30));

                // The platform frame claims its frame for the repaint; the paint carries it.
                GHApp.OnPlatformFrame(60f);
                using var bitmap = new RenderTargetBitmap(new PixelSize(40, 30));
                bitmap.Render(control);
                // The frame id read inside the paint handler must be positive and equal to the
                // frame recorded as last painted.
                Assert.True(paintedFrame > 0);
                Assert.Equal(paintedFrame, GHFrameTimeline.LastPaintedFrameId);
                byte[] pixel = new byte[4];
                nint address = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
                // The center pixel (20,15) is copied through an unmanaged 4-byte buffer, which is
                // freed right after, and compared with fixed bytes.
                bitmap.CopyPixels(new PixelRect(20, 15, 1, 1), address, 4, 4);
                System.Runtime.InteropServices.Marshal.Copy(address, pixel, 0, 4);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(address);
                Assert.Equal(new byte[] { 0x48, 0x30, 0x20, 0xFF }, pixel);
                // Rendering into a bitmap involves no GLX, so the frame loop reports NotGlx.
                Assert.Equal(GHSwapIntervalState.NotGlx, GHAvaloniaFrameLoop.SwapIntervalState);

                // A second press without a release ends the first gesture; so does losing capture.
                var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
                Press(control, pointer);
                Press(control, pointer);
                control.RaiseEvent(new PointerCaptureLostEventArgs(control, pointer));
                control.RaiseEvent(new PointerCaptureLostEventArgs(control, pointer));
                // The first press gives Pressed. The second gives Cancelled then Pressed. The
                // first capture loss cancels, and the second has no gesture left to end.
                Assert.Equal(new[] { SKTouchAction.Pressed, SKTouchAction.Cancelled, SKTouchAction.Pressed, SKTouchAction.Cancelled }, touches);
                GHApp.SetMainCanvas(null);
            });
        }

        [Fact]
        public void FrameLoopTicksTheGameWithTheEstimatedRateAndReportsItsStatistics()
        {
            Window window = null;
            // Taken before the window exists, so the later assertion shows the running loop
            // painted at least one new frame.
            long paintedBefore = GHFrameTimeline.LastPaintedFrameId;
            GamepadTestUi.Run(() =>
            {
                GHAvaloniaFrameLoop.GetReport(out _);
                window = new Window { Width = 200, Height = 150, Content = MainCanvas(new SKGLView()) };
                window.Styles.Add(new FluentTheme());
                window.Show();
                GHAvaloniaFrameLoop.Start(window);
            });
            // Each check reads the rate on the UI thread; the wait ends once the loop has
            // published a positive estimate.
            Wait(() => Dispatcher.UIThread.Invoke(() => GHAvaloniaFrameLoop.EstimatedRefreshRate) > 0);
            GamepadTestUi.Run(() =>
            {
                string report = GHAvaloniaFrameLoop.GetReport(out string glReport);
                GHAvaloniaFrameLoop.Stop();
                window.Close();
                GHApp.SetMainCanvas(null);
                Assert.InRange(GHAvaloniaFrameLoop.EstimatedRefreshRate, 20f, 250f);
                // The loop hands its estimate to GHApp, so both values must match.
                Assert.Equal(GHAvaloniaFrameLoop.EstimatedRefreshRate, GHApp.PlatformRefreshRate);
                Assert.True(GHFrameTimeline.LastPaintedFrameId > paintedBefore);
                // Counts must start with a digit from 1 to 9, so at least one frame delta, frame
                // callback and gamepad poll were timed. The GL report shows zero draws and paints
                // in the NotGlx state.
                Assert.Matches(@"^Avalonia frame loop: EstimatedRefreshRate \d+\.\d\d Hz; frame delta ms: count [1-9]\d*, mean ", report);
                Assert.Matches(@"frame callback ms: count [1-9]\d*, mean .*; gamepad poll ms: count [1-9]", report);
                Assert.StartsWith("Avalonia GL: SwapIntervalState NotGlx; draw interval ms: count 0; paint ms: count 0", glReport);
            });
        }

        [Fact]
        public void SwapIntervalAppliedBringsThePresentTimingIntoTheReport()
        {
            // Outside a GLX context, no drawable is returned and the detail names the reason.
            Assert.Equal(GHSwapIntervalState.NotGlx, GHGlx.ApplySwapInterval(out nint drawable, out string detail));
            Assert.Equal(nint.Zero, drawable);
            Assert.Matches("no current GLX context|libGL.so.1 not available", detail);

            GamepadTestUi.Run(() =>
            {
                GHSwapIntervalState before = GHAvaloniaFrameLoop.SwapIntervalState;
                try
                {
                    // Forced to Applied so the report includes the present-timing lines; the
                    // previous state is restored in finally.
                    GHAvaloniaFrameLoop.SwapIntervalState = GHSwapIntervalState.Applied;
                    GHAvaloniaFrameLoop.GetReport(out _);
                    // UST counts microseconds: 16 ms for one swap, then 34 ms for a swap that missed a refresh.
                    GHAvaloniaFrameLoop.RecordPresentSample(1_000_000, 100, 50);
                    GHAvaloniaFrameLoop.RecordPresentSample(1_016_000, 101, 51);
                    GHAvaloniaFrameLoop.RecordPresentSample(1_050_000, 103, 52);
                    GHAvaloniaFrameLoop.GetReport(out string applied);
                    // Three samples give two deltas. UST steps of 16,000 and 34,000 µs give a mean
                    // of 25 ms, p50 16 and p95/p99 34. MSC steps of 1 and 2 give a mean of 1.5,
                    // and one of the two is not 1, so 50.0 %.
                    Assert.EndsWith("OML UST per frame ms: count 2, mean 25.000, p50 16.000, p95 34.000, p99 34.000; OML MSC per frame: mean 1.500, not 1 in 50.0 %", applied);

                    // With Rejected, the OML lines are left out of the report.
                    GHAvaloniaFrameLoop.SwapIntervalState = GHSwapIntervalState.Rejected;
                    GHAvaloniaFrameLoop.GetReport(out string rejected);
                    Assert.DoesNotContain("OML", rejected);
                }
                finally
                {
                    GHAvaloniaFrameLoop.SwapIntervalState = before;
                }
            });
        }

        [Fact]
        public void RefreshRateStartsFromTheMonitorAndFollowsVsyncPacedFrames()
        {
            // 148,500,000 ÷ (2200 × 1125) = 60. The first flag brings the halved clock back to 60,
            // the second flag halves 60 to 30, and a zero total gives 0.
            Assert.Equal(60, GHRefreshRateEstimator.ModeRefreshRate(148_500_000, 2200, 1125, false, false));
            Assert.Equal(60, GHRefreshRateEstimator.ModeRefreshRate(74_250_000, 2200, 1125, true, false));
            Assert.Equal(30, GHRefreshRateEstimator.ModeRefreshRate(148_500_000, 2200, 1125, false, true));
            Assert.Equal(0, GHRefreshRateEstimator.ModeRefreshRate(148_500_000, 0, 1125, false, false));

            var estimator = new GHRefreshRateEstimator { MonitorRefreshRate = 144 };
            // Reset starts from MonitorRefreshRate, so the first delta publishes 144 even though
            // 16.6 ms would suggest about 60 Hz.
            estimator.Reset();
            Assert.True(estimator.AddDelta(16.6));
            Assert.Equal(144f, estimator.Published);
            // Render-timer frames say nothing about a known monitor; vsync-paced frames do, and a
            // few missed refreshes (double intervals) and stalls do not move the median.
            bool published = false;
            // Sixty more 16.6 ms deltas without VsyncPaced publish nothing; the |= keeps any
            // publication visible.
            for (int i = 0; i < 60; i++)
                published |= estimator.AddDelta(16.6);
            Assert.False(published);
            estimator.VsyncPaced = true;
            // Of 61 deltas, seven (i = 0, 10, ..., 60) are 13.3 ms, one (i = 7) is 1000 ms and 53
            // are 10 ms. The median is therefore 10 ms, and the published rate is 100 Hz.
            for (int i = 0; i < 61; i++)
                published |= estimator.AddDelta(i % 10 == 0 ? 13.3 : i == 7 ? 1000 : 10.0);
            Assert.True(published);
            Assert.Equal(100f, estimator.Published, 0.01f);
        }

        private static KeyEventArgs Key(Key key, KeyModifiers modifiers = KeyModifiers.None, string symbol = null)
        {
            // Only KeyDown events are built; no test sends a key up.
            return new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers, KeySymbol = symbol };
        }

        [Fact]
        public void KeysReachTheGameWithTheirModifiers()
        {
            GamepadTestUi.Run(() =>
            {
                var window = new Window();
                var presses = new List<GHKeyPress>();
                var handled = new List<bool>();
                // Raises the event on the window, logs whether a handler marked it handled, and
                // drains every queued key press, so presses and handled stay in input order.
                void Type(RoutedEventArgs e)
                {
                    window.RaiseEvent(e);
                    handled.Add(e.Handled);
                    while (GHApp.TryReadKeyPress(out GHKeyPress press))
                        presses.Add(press);
                }
                TextInputEventArgs Text(string text) => new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = text };
                // Drops key presses left in GHApp's queue before the keyboard is attached.
                while (GHApp.TryReadKeyPress(out _))
                {
                }
                GHAvaloniaKeyboard.Attach(window);
                try
                {
                    // A key with a plain symbol is left unhandled, and its text event brings the
                    // 'a'; handled records false, then true.
                    Type(Key(Avalonia.Input.Key.A, KeyModifiers.None, "a"));
                    Type(Text("a"));
                    Type(Key(Avalonia.Input.Key.Enter));
                    Type(Key(Avalonia.Input.Key.Left, KeyModifiers.Shift));
                    // Shift is read from the key's modifiers while it is held.
                    Assert.True(GHApp.ShiftDown);
                    // Ctrl+C arrives as character 3 with the first flag set. In these cases,
                    // GHKeyPress's three flags appear as control, alt and shift.
                    Type(Key(Avalonia.Input.Key.C, KeyModifiers.Control, "c"));
                    Type(Key(Avalonia.Input.Key.D7, KeyModifiers.Alt, "7"));
                    // A routed key's text is not sent again.
                    Type(Key(Avalonia.Input.Key.Oem1, KeyModifiers.Alt, ";"));
                    Type(Text(";"));
                    // Ctrl+Alt (AltGr) leaves the key to its text; Meta, Alt+Tab and Alt+F4 stay with the system.
                    Type(Key(Avalonia.Input.Key.Q, KeyModifiers.Control | KeyModifiers.Alt, "q"));
                    Type(Text("@"));
                    Type(Key(Avalonia.Input.Key.A, KeyModifiers.Meta, "a"));
                    Type(Key(Avalonia.Input.Key.F4, KeyModifiers.Alt));
                    Type(Key(Avalonia.Input.Key.Escape));
                    GHApp.IsKeyboardHookEnabled = false;
                    Type(Key(Avalonia.Input.Key.Escape));
                    GHApp.IsKeyboardHookEnabled = true;

                    // Alt with a letter, digit or keypad digit maps by offset onto runs in the same order.
                    var altKeys = Enumerable.Range(0, 26).Select(i => (Avalonia.Input.Key.A + i, ((char)('A' + i)).ToString()))
                        .Concat(Enumerable.Range(0, 10).Select(i => (Avalonia.Input.Key.D0 + i, "Digit" + i)))
                        .Concat(Enumerable.Range(0, 10).Select(i => (Avalonia.Input.Key.NumPad0 + i, "NumberPad" + i)));
                    // Key + i steps through consecutive Avalonia key values, and each expected key
                    // is parsed from its name. For example, D3 with Alt must read Digit3 with the
                    // alt flag and no character.
                    foreach ((Key key, string name) in altKeys)
                    {
                        window.RaiseEvent(Key(key, KeyModifiers.Alt));
                        Assert.True(GHApp.TryReadKeyPress(out GHKeyPress press));
                        Assert.Equal(new GHKeyPress(0, Enum.Parse<GHSpecialKey>(name), false, true, false), press);
                    }
                }
                finally
                {
                    // The hook is re-enabled here too, so a failed assertion cannot leave it off
                    // for later tests.
                    GHApp.IsKeyboardHookEnabled = true;
                    GHAvaloniaKeyboard.Detach(window);
                }
                // No Shift release was sent, yet ShiftDown reads false once the keyboard is
                // detached.
                Assert.False(GHApp.ShiftDown);
                // Fourteen events yield eight presses. The A and Ctrl+Alt+Q keys leave the
                // character to their text events, and the repeated ';' text, Meta+A, Alt+F4 and
                // the Escape sent with the hook off add none.
                Assert.Equal(new[]
                {
                    new GHKeyPress('a', GHSpecialKey.None, false, false, false),
                    new GHKeyPress(0, GHSpecialKey.Enter, false, false, false),
                    new GHKeyPress(0, GHSpecialKey.Left, false, false, true),
                    new GHKeyPress(3, GHSpecialKey.None, true, false, false),
                    new GHKeyPress(0, GHSpecialKey.Digit7, false, true, false),
                    new GHKeyPress(';', GHSpecialKey.None, false, true, false),
                    new GHKeyPress('@', GHSpecialKey.None, false, false, false),
                    new GHKeyPress(0, GHSpecialKey.Escape, false, false, false),
                }, presses);
                // One entry per Type call, in order; false marks events left to their text event
                // or to the system.
                Assert.Equal(new[] { false, true, true, true, true, true, true, false, false, true, false, false, true, false }, handled);
            });
        }

        [Fact]
        public void FocusGuardMovesTabFocusPastACoveredControl()
        {
            var buttons = new Button[3];
            Window window = null;
            GamepadTestUi.Run(() =>
            {
                // Three 30-unit buttons with 20 between them span 130 units centered in the
                // 200-unit window, so the middle one is centered at 100, inside the 40-unit cover
                // the Grid centers in the same cell.
                var panel = new StackPanel { Spacing = 20, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                for (int i = 0; i < 3; i++)
                    panel.Children.Add(buttons[i] = new Button { Content = i.ToString(), Height = 30, Background = Avalonia.Media.Brushes.White });
                // The page on top (a modal page's view) covers the middle button.
                var cover = new Border { Background = Avalonia.Media.Brushes.Gray, Width = 120, Height = 40 };
                window = new Window { Width = 200, Height = 200, Content = new Grid { Children = { panel, cover } } };
                window.Styles.Add(new FluentTheme());
                window.Show();
                GHAvaloniaKeyboard.Attach(window);
                // The keyboard is attached before the focus guard, and they are detached in
                // reverse order.
                GHAvaloniaFocusGuard.Attach(window);
            });
            // Hit tests see the window once it has rendered.
            Wait(() => Dispatcher.UIThread.Invoke(() => window.InputHitTest(new Point(100, 100)) != null));
            GamepadTestUi.Run(() =>
            {
                try
                {
                    // With the game's key hook off (a page with controls), Tab moves the focus.
                    GHApp.IsKeyboardHookEnabled = false;
                    buttons[0].Focus(NavigationMethod.Tab);
                    buttons[0].RaiseEvent(Key(Avalonia.Input.Key.Tab));
                    // The guard sends Tab focus past button 1, which the cover hides, to button 2.
                    Assert.Same(buttons[2], window.FocusManager.GetFocusedElement());
                }
                finally
                {
                    GHApp.IsKeyboardHookEnabled = true;
                    GHAvaloniaFocusGuard.Detach(window);
                    GHAvaloniaKeyboard.Detach(window);
                    window.Close();
                }
            });
        }
    }
}
