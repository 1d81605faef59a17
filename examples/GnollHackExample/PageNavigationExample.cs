/*
 * Drives a scripted controller through GHGamepadService into a settings page, printing each focus
 * change, activation and scroll, then counts an image button's focus glow on a raster surface. The
 * page builds a main navigator layer over its scroll view and a quit-confirmation overlay layer,
 * and its host methods hand the service's button and stick input to the navigator. The scripted
 * backend keeps the sink it is started with in a static field, and Press, Hold and Poll push input
 * through that sink and advance a shared example clock. _pad is null until the backend's Start
 * runs, so input is sent only after RegisterBackend.
 */
#pragma warning disable CS0618 // VisualElement.Layout places the views where no platform layout runs
using GnollHackM;
using GnollHackX;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace GnollHackExample
{
    /// <summary>
    /// Gamepad navigation of a MAUI page: a settings page registers its controls with a GHGamepadPageNavigator, and the
    /// pad's input reaches it through GHGamepadService, handed on by the page's host (IGHGamepadHandlingPage).
    /// </summary>
    public static class PageNavigationExample
    {
        /// <summary>
        /// Stopwatch ticks per millisecond, by integer division; with a 10 MHz frequency this is
        /// 10000, so Poll(50) advances the clock by 500000 ticks.
        /// </summary>
        private static readonly long Ms = System.Diagnostics.Stopwatch.Frequency / 1000;
        /// <summary>
        /// Set in ScriptedPad.Start; every scripted button and stick reading goes through it.
        /// </summary>
        private static IGHGamepadInputSink _pad;
        /// <summary>
        /// Starts at the real timestamp and is then advanced only by Poll, so the times the service
        /// sees depend on the Poll calls, not on how long the program takes.
        /// </summary>
        private static long _now = System.Diagnostics.Stopwatch.GetTimestamp();

        /// <summary>A controller whose input the example sends.</summary>
        private sealed class ScriptedPad : IGHGamepadBackend
        {
            public string Name => "example pad";

            /// <summary>
            /// Reports one controller, id 1, with a 0.2 inner deadzone, keeps the sink for the
            /// static input helpers, and never fails.
            /// </summary>
            public bool Start(IGHGamepadInputSink sink, out string error)
            {
                error = null;
                _pad = sink;
                sink.ControllerAdded(new GHGamepadControllerInfo { Id = 1, Name = "example pad", InnerDeadzone = 0.2f });
                return true;
            }

            /// <summary>
            /// Removes the controller added in Start, through the sink stored there.
            /// </summary>
            public void Stop() { _pad.ControllerRemoved(1); }
            /// <summary>
            /// Input reaches the sink directly from Press, Hold and the stick calls, so there is
            /// nothing to pump or resync.
            /// </summary>
            public void Pump(long nowTicks) { }
            public void Resync(long nowTicks) { }
        }

        private sealed class SettingsPage : ContentPage, IGHGamepadHandlingPage
        {
            public readonly GHGamepadPageNavigator Navigator = new GHGamepadPageNavigator();
            public readonly ScrollView Scroll = new ScrollView();
            /// <summary>
            /// The overlay's condition reads this: the quit button sets it, and the overlay's Back,
            /// yes and no clear it.
            /// </summary>
            public bool ConfirmShown;
            /// <summary>
            /// Set while the stick scrolls, so the per-frame scroll lines are not printed.
            /// </summary>
            public bool QuietScroll;

            public SettingsPage(SKImage icon)
            {
                VerticalStackLayout stack = new VerticalStackLayout();
                Grid confirm = new Grid();
                Content = new Grid { Children = { Scroll, confirm } };
                Scroll.Content = stack;
                GHGamepadPageNavigator.Layer main = Navigator.Main;
                main.ScrollView = Scroll;
                main.ScrollsContent = true;
                main.Back = () => { Console.WriteLine("page Back: the page closes"); return true; };

                // Each view is placed in the stack and then registered with the layer, top to
                // bottom; the headings are section stops.
                main.AddSectionStop(Add(stack, new Label { Text = "Game", AutomationId = "heading Game" }, 30));
                main.AddButton(Add(stack, Button<CustomImageButton>("play", icon, null), 80));
                main.AddRowButton(Add(stack, Button<RowImageButton>("load", icon, null), 60));
                CustomImageButton resume = Add(stack, Button<CustomImageButton>("continue (no save)", icon, null), 80);
                resume.IsVisible = false;
                // The hidden button is still registered, so the navigator must pass over it by its
                // visibility.
                main.AddButton(resume);
                Switch sound = Add(stack, new Switch { AutomationId = "sound" }, 50);
                sound.Toggled += (s, e) => Console.WriteLine("sound: " + (e.Value ? "on" : "off"));
                main.AddSwitch(sound, null);
                main.AddSectionStop(Add(stack, new Label { Text = "Options", AutomationId = "heading Options" }, 30));
                Picker difficulty = Add(stack, new Picker { AutomationId = "difficulty", ItemsSource = new[] { "Easy", "Normal", "Hard" }, SelectedIndex = 1 }, 50);
                difficulty.SelectedIndexChanged += (s, e) => Console.WriteLine("difficulty: " + difficulty.SelectedItem);
                main.AddPicker(difficulty, null);
                Slider volume = Add(stack, new Slider { AutomationId = "volume", Minimum = 0, Maximum = 100, Value = 50 }, 50);
                volume.ValueChanged += (s, e) => Console.WriteLine("volume: " + e.NewValue);
                main.AddSlider(volume, null, 0.1);
                main.AddSectionStop(Add(stack, new Label { Text = "Account", AutomationId = "heading Account" }, 30));
                CheckBox remember = Add(stack, new CheckBox { AutomationId = "remember me" }, 50);
                remember.CheckedChanged += (s, e) => Console.WriteLine("remember me: " + e.Value);
                main.AddCheckBox(remember, null);
                main.AddRowButton(Add(stack, Button<RowImageButton>("quit", icon, () => ConfirmShown = true), 60));

                // The quit confirmation is an overlay: while it is shown it takes the input.
                GHGamepadPageNavigator.Layer overlay = Navigator.AddOverlay(() => ConfirmShown);
                // Returning true and clearing ConfirmShown turns the overlay's condition false, so
                // input goes back to the main layer.
                overlay.Back = () => { Console.WriteLine("confirmation Back: it closes"); ConfirmShown = false; return true; };
                CustomImageButton yes = Button<CustomImageButton>("yes, quit", icon, () => ConfirmShown = false);
                CustomImageButton no = Button<CustomImageButton>("no", icon, () => ConfirmShown = false);
                confirm.Add(yes);
                confirm.Add(no);
                overlay.AddButtons(confirm);
                overlay.SetInitialFocus(no);

                // The page has no platform views here: the views are placed and the scroll requests applied as the
                // platform's layout and scroll view would.
                stack.Layout(new Rect(0, 0, 400, stack.Children.Sum(child => ((View)child).HeightRequest)));
                // The eleven height requests sum to 570, so the 200-high viewport shows only part
                // of the page and moving the focus must scroll it.
                Scroll.Layout(new Rect(0, 0, 400, 200));
                Scroll.ScrollToRequested += OnScrollToRequested;
                // Both layers report to one printer, so a change of layer prints the new focus as
                // well.
                Navigator.Main.Focus.ShownFocusChanged = ShowFocus;
                overlay.Focus.ShownFocusChanged = ShowFocus;
            }

            /// <summary>
            /// Places the view at the summed heights of the children already in the stack, which is
            /// directly below them, before adding it; otherwise its own height would be counted.
            /// After heights 30 and 80, the third view lands at y 110.
            /// </summary>
            private static T Add<T>(VerticalStackLayout stack, T view, double height) where T : View
            {
                view.HeightRequest = height;
                view.Layout(new Rect(0, stack.Children.Sum(child => ((View)child).HeightRequest), 400, height));
                stack.Add(view);
                return view;
            }

            /// <summary>
            /// Clicking prints the button's name, then runs the optional action, which is null for
            /// buttons that only print.
            /// </summary>
            private static T Button<T>(string name, SKImage icon, Action clicked) where T : GHSkiaButtonView, new()
            {
                T button = new T { AutomationId = name, Image = icon };
                button.Clicked += (s, e) => { Console.WriteLine("activated " + name); clicked?.Invoke(); };
                return button;
            }

            private void OnScrollToRequested(object sender, ScrollToRequestedEventArgs e)
            {
                double y = e.ScrollY;
                if (e.Mode == ScrollToMode.Element)
                {
                    // Start puts the view at the top; MakeVisible scrolls only as far as needed to show all of it.
                    View view = (View)e.Element;
                    // At ScrollY 0, a view at y 250 and 50 high under MakeVisible gives max(0, 300
                    // - 200) = 100, bringing its bottom to the viewport's bottom; under Start it
                    // gives 250.
                    y = view.Y < Scroll.ScrollY || e.Position == ScrollToPosition.Start ? view.Y : Math.Max(Scroll.ScrollY, view.Y + view.Height - Scroll.Height);
                    // Clamped to the last position; with content 570 high in a 200-high viewport
                    // that is 370, so Start on the last view, at y 510, scrolls to 370.
                    y = Math.Min(y, Scroll.ContentSize.Height - Scroll.Height);
                }
                // An unchanged position returns early, so nothing prints and no scroll is set.
                if (y == Scroll.ScrollY)
                    return;
                ((IScrollViewController)Scroll).SetScrolledPosition(0, y);
                if (!QuietScroll)
                    Console.WriteLine("  scrolled to y " + y);
            }

            /// <summary>
            /// Returns whether the navigator took the button.
            /// </summary>
            public bool HandleGamepadButton(GHGamepadButtonEvent e) { return Navigator.HandleButton(e); }

            public void UpdateGamepadSticks(GHGamepadSticks sticks, double dtSeconds) { Navigator.UpdateSticks(sticks, dtSeconds); }
        }

        /// <summary>
        /// The last name printed; a null focus resets it, so the same view prints again when the
        /// focus comes back to it.
        /// </summary>
        private static string _shownFocus;

        private static void ShowFocus(View view)
        {
            string name = view == null ? null : view.AutomationId;
            if (name != null && name != _shownFocus)
                Console.WriteLine("  focus on " + name);
            _shownFocus = name;
        }

        /// <summary>
        /// A 32x32 steel-blue circle serves as the icon for every button; it is disposed only after
        /// the inner Run returns.
        /// </summary>
        public static void Run()
        {
            Console.WriteLine("== Gamepad page navigation ==");
            using (SKSurface iconSurface = SKSurface.Create(new SKImageInfo(32, 32)))
            {
                iconSurface.Canvas.Clear(SKColors.Transparent);
                using (SKPaint paint = new SKPaint { Color = SKColors.SteelBlue })
                    iconSurface.Canvas.DrawCircle(16, 16, 14, paint);
                using (SKImage icon = iconSurface.Snapshot())
                    Run(icon);
            }
        }

        private static void Run(SKImage icon)
        {
            SettingsPage page = new SettingsPage(icon);
            // The page's host hands the service's input to the page that handles the gamepad.
            IGHGamepadHandlingPage handling = page;
            // Kept in variables so the same delegates can be removed in the finally block.
            Action<GHGamepadButtonEvent> buttons = e => handling.HandleGamepadButton(e);
            Action<GHGamepadSticks, double> sticks = (s, dt) => handling.UpdateGamepadSticks(s, dt);
            GHGamepadService.ButtonEvent += buttons;
            GHGamepadService.SticksUpdated += sticks;
            GHGamepadService.RegisterBackend(new ScriptedPad(), out string error);
            page.Navigator.Attach();
            try
            {
                // Each step prints the button and its note; the focus, activation and scroll
                // output that the navigator causes follows it.
                Press(GHGamepadButton.DPadDown, "the first press only shows the focus");
                Press(GHGamepadButton.DPadDown, null);
                Press(GHGamepadButton.DPadDown, "the hidden 'continue' is skipped");
                Press(GHGamepadButton.A, null);
                Press(GHGamepadButton.RB, "next section");
                Press(GHGamepadButton.DPadRight, "adjusts the picker");
                Press(GHGamepadButton.DPadDown, null);
                Hold(GHGamepadButton.DPadLeft, 600, "held: repeats");
                Press(GHGamepadButton.LB, "back to the section's start");
                Press(GHGamepadButton.RT, "the last view");
                Press(GHGamepadButton.A, null);
                Press(GHGamepadButton.DPadUp, "the confirmation overlay takes the input");
                Press(GHGamepadButton.B, null);
                // The right stick scrolls a little each frame, faster the further it is pushed.
                page.QuietScroll = true;
                _pad.Stick(1, 1, 0, -0.9f, _now);
                // 18 frames of 16 ms is 288 ms of stick input, reported below as 0.3 s.
                for (int frame = 0; frame < 18; frame++)
                    Poll(16);
                // Centring the stick and polling one more frame stop the scroll before its
                // position is read.
                _pad.Stick(1, 1, 0, 0, _now);
                Poll(16);
                page.QuietScroll = false;
                Console.WriteLine("right stick up for 0.3 s: scrolled to y " + page.Scroll.ScrollY);
                Press(GHGamepadButton.DPadDown, "the focus had left the view: the top visible view takes it");
                Press(GHGamepadButton.B, null);
            }
            finally
            {
                // Undone after the scripted input, even if it throws: the navigator, then the two
                // handlers, then the backends.
                page.Navigator.Detach();
                GHGamepadService.ButtonEvent -= buttons;
                GHGamepadService.SticksUpdated -= sticks;
                GHGamepadService.StopAllBackends();
            }

            // The focus glow of an image button, painted onto a raster canvas as its platform view would.
            CustomImageButton play = new CustomImageButton { Image = icon };
            // The 64x64 surface leaves a 12-pixel border around the icon's area, in which the loop
            // below counts lit pixels.
            SKImageInfo info = new SKImageInfo(64, 64);
            foreach (bool focused in new[] { false, true })
            {
                // The same button is painted twice, unfocused and then focused, so the two counts
                // can be compared.
                play.GamepadFocused = focused;
                using (SKSurface surface = SKSurface.Create(info))
                {
                    surface.Canvas.Clear(SKColors.Transparent);
                    ((ISKGLView)play).OnPaintSurface(new SKPaintGLSurfaceEventArgs(surface, null, GRSurfaceOrigin.TopLeft, info, info));
                    using (SKBitmap bitmap = new SKBitmap(info))
                    {
                        surface.ReadPixels(info, bitmap.GetPixels(), info.RowBytes, 0, 0);
                        // The icon covers the middle; lit pixels in the outer ring are the glow.
                        int glow = 0;
                        for (int y = 0; y < 64; y++)
                            for (int x = 0; x < 64; x++)
                                if ((x < 12 || x >= 52 || y < 12 || y >= 52) && bitmap.GetPixel(x, y).Alpha > 0)
                                    glow++;
                        Console.WriteLine("play button " + (focused ? "focused" : "unfocused") + ": " + glow + " glow pixels around the icon");
                    }
                }
            }
        }

        /// <summary>
        /// Down, 50 ms, up, 50 ms: the service sees a press held for 50 ms and a pause before the
        /// next one.
        /// </summary>
        private static void Press(GHGamepadButton button, string note)
        {
            Console.WriteLine(button + (note == null ? "" : " (" + note + ")"));
            _pad.Button(1, button, true, _now);
            Poll(50);
            _pad.Button(1, button, false, _now);
            Poll(50);
        }

        private static void Hold(GHGamepadButton button, int milliseconds, string note)
        {
            Console.WriteLine(button + " (" + note + ")");
            _pad.Button(1, button, true, _now);
            // 600 ms gives 12 polls of 50 ms while the button is down, which is time for the
            // service to repeat it.
            for (int held = 0; held < milliseconds; held += 50)
                Poll(50);
            _pad.Button(1, button, false, _now);
            Poll(50);
        }

        /// <summary>
        /// Advances the example clock by the given milliseconds in Stopwatch ticks, then polls the
        /// service at that time.
        /// </summary>
        private static void Poll(int milliseconds)
        {
            _now += milliseconds * Ms;
            GHGamepadService.Poll(_now);
        }
    }
}
