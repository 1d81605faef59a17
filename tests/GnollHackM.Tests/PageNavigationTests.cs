/*
 * Drives GHGamepadPageNavigator, GHGamepadFocusList and the Skia buttons with simulated gamepad
 * events on MAUI views that are built in memory. xUnit creates a fresh instance for each test: the
 * constructor resets GHGamepadService, registers a scripted pad and taps Y on it so the service is
 * active, and Dispose puts back the static settings that tests change. Press imitates the event
 * sequence the button tracker sends, and the tests then read focus indices, focused views,
 * backgrounds, scroll positions or control values. Tests that touch Avalonia controls run their
 * body through GamepadTestUi.Run.
 */
#pragma warning disable CS0618 // VisualElement.Layout places the views where no platform layout runs
using GnollHackX;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using Xunit;
using ComboBox = Avalonia.Controls.ComboBox;
using Kind = GnollHackX.GHGamepadButtonEventKind;
using Pad = GnollHackX.GHGamepadButton;

namespace GnollHackM.Tests
{
    /// <summary>The gamepad is made active through GHGamepadService, so the focus shows as in the program.</summary>
    [Collection("GHGamepadService")]
    public sealed class PageNavigationTests : IDisposable
    {
        /// <summary>
        /// Scripted backend whose Sink feeds inputs to the service; it is registered afresh for
        /// each test.
        /// </summary>
        private readonly ScriptedPad _pad = new ScriptedPad();
        /// <summary>
        /// Current time in Stopwatch ticks, moved forward only by Poll, so inputs and polls stay in
        /// order.
        /// </summary>
        private long _now = System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>
        /// Press ids start above 1000, so they never match the literal ids 1 and 7 that some tests
        /// send by hand.
        /// </summary>
        private int _pressId = 1000;

        public PageNavigationTests()
        {
            GHGamepadService.StopAllBackends();
            GHGamepadService.RegisterBackend(_pad, out string error);
            // A Y press and release at the same time, delivered by a 16 ms poll, make the service
            // active.
            _pad.Sink.Button(1, Pad.Y, true, _now);
            _pad.Sink.Button(1, Pad.Y, false, _now);
            Poll(16);
            Assert.True(GHGamepadService.IsActive);
        }

        public void Dispose()
        {
            // Static hooks and flags are reset so that one test's settings do not leak into the
            // next; one test turns IsEnabled off.
            GHGamepadFocusList.PlatformBringIntoView = null;
            GHGamepadService.IsEnabled = true;
            GHGamepadService.StopAllBackends();
        }

        private void Poll(int milliseconds)
        {
            // Converts milliseconds to Stopwatch ticks, multiplying first so the integer division
            // loses little; at a Frequency of 10,000,000, 16 ms adds 160,000 ticks.
            _now += milliseconds * System.Diagnostics.Stopwatch.Frequency / 1000;
            GHGamepadService.Poll(_now);
        }

        /// <summary>
        /// The page itself is discarded; it only gives the stack a ContentPage above it.
        /// </summary>
        private static VerticalStackLayout OnPage(params View[] views)
        {
            VerticalStackLayout stack = new VerticalStackLayout();
            foreach (View view in views)
                stack.Add(view);
            _ = new ContentPage { Content = stack };
            return stack;
        }

        /// <summary>
        /// Returns count fresh switches already placed on a page.
        /// </summary>
        private static Switch[] Switches(int count)
        {
            Switch[] views = Enumerable.Range(0, count).Select(i => new Switch()).ToArray();
            OnPage(views);
            return views;
        }

        /// <summary>A press as the tracker sends it; A and X act on the ShortPressed that follows the release.</summary>
        private void Press(GHGamepadPageNavigator navigator, Pad button, Kind kind = Kind.Pressed)
        {
            // Each call uses a new id, so the Released and ShortPressed below belong to this press
            // only.
            int id = ++_pressId;
            navigator.HandleButton(new GHGamepadButtonEvent { Button = button, Kind = kind, PressId = id });
            // Repeat and the other kinds are sent alone, as the tracker would send them during a
            // hold.
            if (kind != Kind.Pressed)
                return;
            navigator.HandleButton(new GHGamepadButtonEvent { Button = button, Kind = Kind.Released, PressId = id });
            navigator.HandleButton(new GHGamepadButtonEvent { Button = button, Kind = Kind.ShortPressed, PressId = id });
        }

        /// <summary>
        /// Focus index of a layer's focus list.
        /// </summary>
        private static int Index(GHGamepadPageNavigator.Layer layer) => layer.Focus.FocusIndex;

        [Fact]
        public void NavigatorMovesSkipsUnavailableViewsActivatesAdjustsAndGoesBack()
        {
            int played = 0;
            bool back = false;
            CustomImageButton play = new CustomImageButton();
            play.Clicked += (s, e) => played++;
            // Invisible, so the navigator skips it.
            Switch hidden = new Switch { IsVisible = false };
            CheckBox failing = new CheckBox();
            Slider slider = new Slider { Minimum = 0, Maximum = 10, Value = 5 };
            Picker picker = new Picker { ItemsSource = new[] { "a", "b", "c" }, SelectedIndex = 0 };
            OnPage(play, hidden, failing, slider, picker);
            GHGamepadPageNavigator navigator = new GHGamepadPageNavigator();
            navigator.Main.AddButton(play);
            navigator.Main.AddSwitch(hidden, null);
            // A check that throws leaves the view out of focus moves just as one that returns
            // false does.
            navigator.Main.Add(failing, null, () => throw new InvalidOperationException("gone"));
            navigator.Main.AddSlider(slider, null, 0.1);
            navigator.Main.AddPicker(picker, null);
            navigator.Main.Back = () => back = true;
            navigator.Attach();
            // Attach focuses the first available view, and an image button shows that focus
            // through GamepadFocused.
            Assert.True(play.GamepadFocused);

            // Down skips both the hidden switch and the throwing check, landing on the slider.
            Press(navigator, Pad.DPadDown);
            Assert.Same(slider, navigator.Main.Focus.FocusedView);
            Assert.False(play.GamepadFocused);
            Assert.Equal(UIUtils.GamepadFocusBackgroundColor, slider.BackgroundColor);
            // On a slider, right changes the value instead of moving focus: 5 becomes 6.
            Press(navigator, Pad.DPadRight);
            Assert.Equal(6, slider.Value);
            // The left stick moves focus just as the D-pad does.
            Press(navigator, Pad.LeftStickDown);
            // Left on a picker already at index 0 leaves it there, and right selects the next
            // item.
            Press(navigator, Pad.DPadLeft);
            Assert.Equal(0, picker.SelectedIndex);
            Press(navigator, Pad.DPadRight);
            Assert.Equal(1, picker.SelectedIndex);
            // A repeated Down on the last view does not wrap, while a fresh press wraps round to
            // the first view.
            Press(navigator, Pad.DPadDown, Kind.Repeat);
            Assert.Same(picker, navigator.Main.Focus.FocusedView);
            Press(navigator, Pad.DPadDown);
            Assert.Same(play, navigator.Main.Focus.FocusedView);

            Press(navigator, Pad.A);
            Assert.Equal(1, played);
            // A ShortPressed whose PressId had no Pressed on this navigator does nothing.
            navigator.HandleButton(new GHGamepadButtonEvent { Button = Pad.A, Kind = Kind.ShortPressed, PressId = 1 });
            Assert.Equal(1, played);
            Assert.False(back);
            // B calls the layer's Back.
            Press(navigator, Pad.B);
            Assert.True(back);
        }

        [Fact]
        public void SectionJumpsSkipEmptySectionsAndReturnToTheSectionStartFirst()
        {
            // Sections are [0], [1, 2], [3], whose only view is unavailable, and [4, 5].
            Switch[] views = Switches(6);
            GHGamepadPageNavigator navigator = new GHGamepadPageNavigator();
            GHGamepadPageNavigator.Layer main = navigator.Main;
            main.AddSwitch(views[0], null);
            main.AddSectionStop();
            main.AddSwitch(views[1], null);
            main.AddSwitch(views[2], null);
            main.AddSectionStop();
            main.Add(views[3], null, () => false);
            main.AddSectionStop();
            main.AddSwitch(views[4], null);
            main.AddSwitch(views[5], null);
            navigator.Attach();

            List<int> visited = new List<int>();
            foreach (Pad button in new[] { Pad.RB, Pad.RB, Pad.RB, Pad.DPadDown, Pad.LB, Pad.LB, Pad.LB, Pad.LB })
            {
                Press(navigator, button);
                visited.Add(Index(main));
            }
            // RB goes to the next section that has an available view, 1 and then 4, and stays at 4
            // at the end; LB from 5 first returns to 4, the start of its own section, then goes to
            // 1 and 0, and stays there.
            Assert.Equal(new[] { 1, 4, 4, 5, 4, 1, 0, 0 }, visited);
        }

        [Fact]
        public void GridMovesKeepTheColumnAndLeaveToTheListBelow()
        {
            Switch[] views = Switches(11);
            GHGamepadPageNavigator navigator = new GHGamepadPageNavigator();
            foreach (Switch view in views)
                navigator.Main.AddSwitch(view, null);
            // The first 10 views form a 4-column grid with rows 0-3, 4-7 and 8-9, and view 10 is
            // listed below it.
            navigator.Main.GridCount = 10;
            navigator.Main.GridColumns = () => 4;
            navigator.Attach();

            List<int> visited = new List<int>();
            void Move(int from, Pad button, Kind kind = Kind.Pressed)
            {
                navigator.Main.Focus.SetFocus(from);
                Press(navigator, button, kind);
                visited.Add(Index(navigator.Main));
            }
            // Down from 1 goes to 5 and from 5 to 9, keeping column 1; Down from 9 leaves the grid
            // for view 10.
            Move(1, Pad.DPadDown);
            Move(5, Pad.DPadDown);
            Move(9, Pad.DPadDown);
            // Up from view 10 returns to 9; Up from the top row wraps to view 10 below, but a
            // Repeat leaves focus on 2.
            Move(10, Pad.DPadUp);
            Move(2, Pad.DPadUp);
            Move(2, Pad.DPadUp, Kind.Repeat);
            // Without views below the grid, wrapping keeps the column, clamped to the short last row.
            navigator.Main.GridCount = 11;
            navigator.Main.GridColumns = () => 3;
            // With 11 views in 3 columns the rows are 0-2, 3-5, 6-8 and 9-10: Up from 2 lands on
            // 10, column 2 clamped to column 1 of the short row, and Down from 10 wraps to 1.
            Move(2, Pad.DPadUp);
            Move(10, Pad.DPadDown);
            Assert.Equal(new[] { 5, 9, 10, 9, 10, 2, 10, 1 }, visited);
        }

        [Fact]
        public void ShownOverlayTakesTheInputBeforeTheMainLayer()
        {
            Switch[] views = Switches(4);
            bool shown = false;
            bool mainBack = false;
            GHGamepadPageNavigator navigator = new GHGamepadPageNavigator();
            navigator.Main.AddSwitch(views[0], null);
            navigator.Main.AddSwitch(views[1], null);
            navigator.Main.Back = () => mainBack = true;
            // The overlay counts as shown whenever this lambda returns true, and it is read as
            // each event arrives.
            GHGamepadPageNavigator.Layer overlay = navigator.AddOverlay(() => shown);
            overlay.AddSwitch(views[2], null);
            overlay.AddSwitch(views[3], null);
            overlay.SetInitialFocus(views[3]);
            overlay.Back = () => { shown = false; return true; };
            navigator.Attach();
            // Focus on the main layer moves to views[1].
            Press(navigator, Pad.DPadDown);

            // A armed on the main layer does not fire once the overlay shows.
            navigator.HandleButton(new GHGamepadButtonEvent { Button = Pad.A, Kind = Kind.Pressed, PressId = 7 });
            shown = true;
            // The ShortPressed that completes press 7 arrives after the overlay appears, so
            // views[1] is not toggled; focus goes to the overlay's initial view and the main
            // layer's highlight is removed.
            navigator.HandleButton(new GHGamepadButtonEvent { Button = Pad.A, Kind = Kind.ShortPressed, PressId = 7 });
            Assert.False(views[1].IsToggled);
            Assert.Same(views[3], overlay.Focus.FocusedView);
            Assert.False(views[1].IsSet(VisualElement.BackgroundColorProperty));

            // Down from the overlay's last view wraps to views[2], which A then toggles, while the
            // main layer's index stays at 1.
            Press(navigator, Pad.DPadDown);
            Press(navigator, Pad.A);
            Assert.True(views[2].IsToggled);
            Assert.Equal(1, Index(navigator.Main));
            // B uses the overlay's Back, which hides it, so the main layer's Back is not called
            // and input returns to the main layer.
            Press(navigator, Pad.B);
            Assert.False(shown);
            Assert.False(mainBack);
            Press(navigator, Pad.DPadUp);
            Assert.Equal(0, Index(navigator.Main));
            // The main layer shows its highlight again.
            Assert.Equal(UIUtils.GamepadFocusBackgroundColor, views[0].BackgroundColor);
        }

        [Fact]
        public void FocusListRestoresBackgroundsAndTheFocusOfAReaddedView()
        {
            Switch colored = new Switch { BackgroundColor = Colors.Red };
            Switch plain = new Switch();
            RowImageButton row = new RowImageButton();
            GHGamepadFocusList list = new GHGamepadFocusList();
            foreach (View view in new View[] { colored, plain, row })
                list.Add(view, null, null);

            // Focusing a view paints the focus color over its own background, and moving away
            // restores Red.
            list.SetFocus(0);
            Assert.Equal(UIUtils.GamepadFocusBackgroundColor, colored.BackgroundColor);
            list.Move(1, false);
            Assert.Equal(Colors.Red, colored.BackgroundColor);
            Assert.Equal(UIUtils.GamepadFocusBackgroundColor, plain.BackgroundColor);
            list.Move(1, false);
            // A view with no background of its own gets the property cleared rather than set to a
            // color, and the row button shows focus through GamepadFocused.
            Assert.False(plain.IsSet(VisualElement.BackgroundColorProperty));
            Assert.True(row.GamepadFocused);

            // Clear removes the focus mark but remembers the focused view: re-adding row puts
            // focus back on it at its new index, 1.
            list.Clear();
            Assert.False(row.GamepadFocused);
            list.Add(colored, null, null);
            list.Add(row, null, null);
            Assert.Equal(1, list.FocusIndex);
            Assert.True(row.GamepadFocused);
        }

        [Fact]
        public void RightStickOfTheActiveControllerScrollsThePage()
        {
            Switch top = new Switch();
            VerticalStackLayout stack = new VerticalStackLayout { top };
            ScrollView scroll = new ScrollView { Content = stack };
            _ = new ContentPage { Content = scroll };
            // A 1000-high stack in a 200-high scroll view leaves up to 800 units to scroll.
            stack.Layout(new Rect(0, 0, 400, 1000));
            scroll.Layout(new Rect(0, 0, 400, 200));
            // With no platform handler, the requested position is applied directly so that ScrollY
            // changes.
            scroll.ScrollToRequested += (s, e) => ((IScrollViewController)scroll).SetScrolledPosition(e.ScrollX, e.ScrollY);
            GHGamepadPageNavigator navigator = new GHGamepadPageNavigator();
            navigator.Main.ScrollView = scroll;
            navigator.Main.AddSwitch(top, null);
            navigator.Attach();
            GHGamepadSticks last = new GHGamepadSticks();
            Action<GHGamepadSticks, double> forward = (sticks, dtSeconds) => { last = sticks; navigator.UpdateSticks(sticks, dtSeconds); };
            // The sticks reach the navigator through the service's SticksUpdated event, which each
            // poll raises.
            GHGamepadService.SticksUpdated += forward;
            try
            {
                // Past the outer deadzone the stick is at full deflection: 1200 units a second.
                _pad.Sink.Stick(1, 1, 0f, 0.96f, _now);
                for (int frame = 0; frame < 10; frame++)
                    Poll(16);
                Assert.Equal(1f, last.RightY, 3);
                // Ten 16 ms frames at 1200 units a second add up to 0.16 × 1200 = 192, and the
                // range also accepts somewhat less than that.
                Assert.InRange(scroll.ScrollY, 180, 192);
                double scrolled = scroll.ScrollY;

                // With the service disabled, the next poll reports neutral sticks even though the
                // pad is still deflected.
                GHGamepadService.IsEnabled = false;
                Poll(16);
                Assert.True(last.IsNeutral);
                GHGamepadService.IsEnabled = true;
                // A small 0.1 deflection also reads as neutral, and the page stays where it was.
                _pad.Sink.Stick(1, 1, 0f, 0.1f, _now);
                Poll(16);
                Assert.True(last.IsNeutral);
                Assert.Equal(scrolled, scroll.ScrollY);
            }
            finally
            {
                GHGamepadService.SticksUpdated -= forward;
            }
        }

        [Fact]
        public void FocusedImageAndRowButtonsPaintTheirGlow()
        {
            using SKSurface iconSurface = SKSurface.Create(new SKImageInfo(32, 32));
            // A 32×32 transparent icon with a blue circle, used as the button image.
            iconSurface.Canvas.Clear(SKColors.Transparent);
            using (SKPaint paint = new SKPaint { Color = SKColors.Blue })
                iconSurface.Canvas.DrawCircle(16, 16, 14, paint);
            using SKImage icon = iconSurface.Snapshot();

            // Outside the image or row (10 units in from each edge) only the glow can paint.
            int GlowPixels(GHSkiaButtonView button, int width, int height)
            {
                // Renders the button into a transparent surface of the given size by calling its
                // paint handler directly, then counts the non-transparent pixels in the 10-unit
                // border band.
                SKImageInfo info = new SKImageInfo(width, height);
                using SKSurface surface = SKSurface.Create(info);
                surface.Canvas.Clear(SKColors.Transparent);
                ((ISKGLView)button).OnPaintSurface(new SKPaintGLSurfaceEventArgs(surface, null, GRSurfaceOrigin.TopLeft, info, info));
                using SKBitmap bitmap = new SKBitmap(info);
                // Copies the surface into a bitmap so single pixels can be read.
                surface.ReadPixels(info, bitmap.GetPixels(), info.RowBytes, 0, 0);
                int count = 0;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        if ((x < 10 || x >= width - 10 || y < 10 || y >= height - 10) && bitmap.GetPixel(x, y).Alpha > 0)
                            count++;
                return count;
            }
            foreach (GHSkiaButtonView button in new GHSkiaButtonView[] { new CustomImageButton { Image = icon }, new RowImageButton { Image = icon, Text = "Load" } })
            {
                // Unfocused, nothing paints in the border; focused, more than 100 border pixels
                // are lit, for both button types.
                Assert.Equal(0, GlowPixels(button, 200, 64));
                button.GamepadFocused = true;
                Assert.True(GlowPixels(button, 200, 64) > 100, button.GetType().Name);
            }
        }

        [Fact]
        public void AvaloniaScrollBringsThePlatformControlIntoView()
        {
            // Avalonia controls belong to the UI thread of the gamepad tests.
            GamepadTestUi.Run(() =>
            {
                ContentView realized = new ContentView();
                Switch bare = new Switch();
                VerticalStackLayout stack = new VerticalStackLayout { realized, bare };
                ScrollView scroll = new ScrollView { Content = stack };
                _ = new ContentPage { Content = scroll };
                // Giving the view an Avalonia handler creates the platform control that the
                // bring-into-view request should reach.
                realized.Handler = new Avalonia.Controls.Maui.Handlers.ContentViewHandler();
                Avalonia.Controls.Control control = (Avalonia.Controls.Control)realized.Handler.PlatformView;
                List<object> requests = new List<object>();
                // Both routes record their target, so the list shows which route each call took.
                control.AddHandler(Avalonia.Controls.Control.RequestBringIntoViewEvent, (s, e) => requests.Add(e.TargetObject));
                scroll.ScrollToRequested += (s, e) => requests.Add(e.Element);

                GHAvaloniaGamepadScroll.Register();
                GHGamepadFocusList.BringIntoView(scroll, realized, ScrollToPosition.MakeVisible);
                // A view without a platform control falls back to the scroll view's own scrolling.
                GHGamepadFocusList.BringIntoView(scroll, bare, ScrollToPosition.MakeVisible);
                // The realized view is brought into view through its control alone, with no
                // ScrollToRequested, and the bare switch only through ScrollToRequested.
                Assert.Equal(new object[] { control, bare }, requests);
            });
        }

        [Fact]
        public void PressThatClosesAPickerListDoesNothingElse()
        {
            // Avalonia controls belong to the UI thread of the gamepad tests.
            GamepadTestUi.Run(() =>
            {
                Switch other = new Switch();
                Picker picker = new Picker { ItemsSource = new[] { "a", "b" }, SelectedIndex = 0 };
                // The picker handler that the program registers gives its platform view.
                ComboBox comboBox = (ComboBox)picker.ToPlatform(new MauiContext(ProgramMauiApp.Built.Services));
                OnPage(other, picker);
                GHGamepadPageNavigator navigator = new GHGamepadPageNavigator();
                navigator.Main.AddSwitch(other, null);
                navigator.Main.AddPicker(picker, null);
                navigator.Attach();

                // The drop-down is opened directly on the ComboBox.
                comboBox.IsDropDownOpen = true;
                Press(navigator, Pad.A);
                // The first A only closes the list, leaving the focus, the other switch and the
                // selection unchanged; a second A then moves the selection to 1.
                Assert.False(comboBox.IsDropDownOpen);
                Assert.Same(picker, navigator.Main.Focus.FocusedView);
                Assert.False(other.IsToggled);
                Assert.Equal(0, picker.SelectedIndex);
                Press(navigator, Pad.A);
                Assert.Equal(1, picker.SelectedIndex);
            });
        }
    }
}
