/*
 * Tests GHWebGamepadNavigator against ScriptedHost, a fake page that records each script call as
 * text and answers from a reply table, so each test can assert the exact order of calls the
 * navigator makes. The constructor registers a ScriptedPad backend and taps Y, so GHGamepadService
 * reports an active gamepad before any navigator exists. Start attaches the navigator, simulates a
 * finished page load, checks the injection sequence and clears the log. Press then feeds the
 * Pressed, Released and ShortPressed events a tracker would send for one tap. Tests change
 * Replies, Injected or RenderScaling mid-test to steer the calls that follow.
 */
using System.Diagnostics;
using System.Text.Json;
using GnollHackX;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Xunit;
using Kind = GnollHackX.GHGamepadButtonEventKind;
using Pad = GnollHackX.GHGamepadButton;

namespace GnollHackM.Tests
{
    /// <summary>The navigator drives a scripted page; the gamepad is made active through GHGamepadService.</summary>
    [Collection("GHGamepadService")]
    public sealed class WebNavigationTests : IDisposable
    {
        /// <summary>Candidates 0 (focused), 1 below it and 2 right of it, in a 800 x 600 viewport.</summary>
        private const string Page = "S~7~0~a~~1~800~600~m:10,10,100,20|m:10,50,100,20|m:150,10,100,20";

        /// <summary>A page whose window.__gnhPad answers each function from Replies ("D~0" otherwise), as JSON text.</summary>
        private sealed class ScriptedHost : IGHWebScriptHost
        {
            /// <summary>
            /// Every evaluated call in arrival order: "inject" for the page script, otherwise the
            /// call text after "return p.", such as "focus(7,1)". Tests compare the whole list and
            /// clear it between phases.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Keyed by the function name without its arguments. It starts with the snapshot of
            /// Page, and tests add or replace entries to change later answers.
            /// </summary>
            public readonly Dictionary<string, string> Replies = new Dictionary<string, string> { ["snapshot"] = Page };
            /// <summary>
            /// A test clears this so the next call answers "M", as a page that lost its script
            /// would; it is set again when the navigator evaluates PageScript.
            /// </summary>
            public bool Injected;
            /// <summary>
            /// Counts PrepareUserGestureAsync calls; the test checks it once after an activating A
            /// press.
            /// </summary>
            public int Gestures;
            public bool IsReady => true;
            public double RenderScaling { get; set; } = 1;
            public string PageScript => "window.__gnhPad={v:2}";
            public event Action ViewChanged { add { } remove { } }

            /// <summary>
            /// Only the exact PageScript counts as injection. Any other script is cut to the text
            /// between "return p." (9 characters) and its last five characters, and the part before
            /// the first '(' picks the reply. A stored reply or "D~0" comes back JSON-serialized,
            /// so the navigator parses a JSON string, while the lost-script "M" comes back raw.
            /// </summary>
            public Task<string> EvaluateAsync(string script)
            {
                if (script == PageScript)
                {
                    Injected = true;
                    Calls.Add("inject");
                    return Task.FromResult("null");
                }
                int start = script.IndexOf("return p.", StringComparison.Ordinal) + 9;
                string call = script.Substring(start, script.Length - start - 5);
                Calls.Add(call);
                if (!Injected)
                    return Task.FromResult("M");
                string reply = Replies.TryGetValue(call.Substring(0, call.IndexOf('(')), out string value) ? value : "D~0";
                return Task.FromResult(JsonSerializer.Serialize(reply));
            }

            public Task PrepareUserGestureAsync() { Gestures++; return Task.CompletedTask; }
            public void FocusNative() { }
            public void ResetFailureLog() { }
        }

        /// <summary>A web view's platform control for the keyboard's placement.</summary>
        private sealed class BorderWebViewHandler : Avalonia.Controls.Maui.Handlers.ViewHandler<IWebView, Avalonia.Controls.Border>
        {
            /// <summary>
            /// Only the base ViewMapper is used, so no web content is created; the Border gives the
            /// WebView a real Avalonia control that can sit in a window.
            /// </summary>
            public BorderWebViewHandler() : base(Avalonia.Controls.Maui.Handlers.ViewHandler.ViewMapper) { }
            protected override Avalonia.Controls.Border CreatePlatformView() => new Avalonia.Controls.Border();
        }

        /// <summary>
        /// The backend whose Sink injects raw button states; it is registered with the service in
        /// the constructor.
        /// </summary>
        private readonly ScriptedPad _pad = new ScriptedPad();
        private readonly ScriptedHost _host = new ScriptedHost();
        /// <summary>
        /// The toolbar side of the navigator; only the toolbar test adds buttons to its Main group.
        /// </summary>
        private readonly GHGamepadPageNavigator _toolbar = new GHGamepadPageNavigator();
        /// <summary>
        /// A bare MAUI WebView; only the keyboard test gives it a handler.
        /// </summary>
        private readonly WebView _webView = new WebView();
        /// <summary>
        /// Set by Start, and detached in Dispose when a test created one.
        /// </summary>
        private GHWebGamepadNavigator _navigator;
        /// <summary>
        /// Pre-incremented, so the first press is 5001. Every event triple in a test gets its own
        /// PressId.
        /// </summary>
        private int _pressId = 5000;

        public WebNavigationTests()
        {
            // The service is static and shared by the collection, so backends left by an earlier
            // test are stopped before this one registers.
            GHGamepadService.StopAllBackends();
            GHGamepadService.RegisterBackend(_pad, out string error);
            // Press and release share one timestamp, and a poll one sixtieth of a second later is
            // enough for the service to turn active, as the assertion requires.
            long now = Stopwatch.GetTimestamp();
            _pad.Sink.Button(1, Pad.Y, true, now);
            _pad.Sink.Button(1, Pad.Y, false, now);
            GHGamepadService.Poll(now + Stopwatch.Frequency / 60);
            Assert.True(GHGamepadService.IsActive);
        }

        public void Dispose()
        {
            // Null when a test never called Start.
            _navigator?.Detach();
            GHGamepadService.StopAllBackends();
        }

        /// <summary>The navigator after the page loaded: the script is injected and the ring shown.</summary>
        private GHWebGamepadNavigator Start()
        {
            // Host is set in the initializer, before Attach, so every call from the first one goes
            // to the scripted page.
            _navigator = new GHWebGamepadNavigator(_toolbar, _webView) { Host = _host };
            _navigator.Attach();
            _navigator.OnNavigated();
            // Attach and OnNavigated together yield this fixed sequence. Clearing the log lets
            // each test's call list start empty.
            Assert.Equal(new[] { "inject", "initial()", "setVisible(true)", "hasSearch()", "hasArea('s')" }, _host.Calls);
            _host.Calls.Clear();
            return _navigator;
        }

        /// <summary>A press as the tracker sends it: A acts on the ShortPressed after the release.</summary>
        private int Press(Pad button, Kind kind = Kind.Pressed)
        {
            // Pressed is followed by Released and ShortPressed with the same id. Any other kind is
            // sent alone, e.g. Press(Pad.A, Kind.Released) sends only a release.
            int id = ++_pressId;
            _navigator.HandleButton(new GHGamepadButtonEvent { Button = button, Kind = kind, PressId = id });
            if (kind == Kind.Pressed)
            {
                _navigator.HandleButton(new GHGamepadButtonEvent { Button = button, Kind = Kind.Released, PressId = id });
                _navigator.HandleButton(new GHGamepadButtonEvent { Button = button, Kind = Kind.ShortPressed, PressId = id });
            }
            return id;
        }

        private static string Describe(IList<GHGamepadHint> hints)
        {
            // A hint with a Symbol prints it; otherwise it prints its button, plus "/" and the
            // second button when HasButton2. So LB and RB as a pair read "LB/RB Section".
            return string.Join(", ", hints.Select(h => (h.Symbol?.ToString() ?? h.Button + (h.HasButton2 ? "/" + h.Button2 : "")) + " " + h.Label));
        }

        [Fact]
        public void DPadFocusesTheNearestCandidateThatWayAndReinjectsALostScript()
        {
            Start();
            Press(Pad.DPadDown);
            Press(Pad.DPadRight);
            // The page lost its script: the call answers "M", and the script is injected before one retry.
            _host.Injected = false;
            Press(Pad.LeftStickRight);
            // DPadDown and DPadRight each give a snapshot and a focus call. The stick press yields
            // the same focus call as DPadRight, preceded by the failed snapshot, the injection and
            // the retried snapshot.
            Assert.Equal(new[] { "snapshot(48)", "focus(7,1)", "snapshot(150)", "focus(7,2)",
                "snapshot(150)", "inject", "snapshot(150)", "focus(7,2)" }, _host.Calls);
        }

        [Fact]
        public void AActivatesOnTheShortPressOfAnArmedPressOnly()
        {
            Start();
            // With this activate answer, A gives snapshot, activate and a fresh snapshot, and one
            // user gesture is prepared.
            _host.Replies["activate"] = "A~c";
            Press(Pad.A);
            Assert.Equal(new[] { "snapshot(48)", "activate()", "snapshot(150)" }, _host.Calls);
            Assert.Equal(1, _host.Gestures);

            // A press that became a hold releases cancelled and activates nothing.
            int id = ++_pressId;
            // Built by hand so the Released event can carry IsCancelled, which Press never sets.
            _navigator.HandleButton(new GHGamepadButtonEvent { Button = Pad.A, Kind = Kind.Pressed, PressId = id });
            _navigator.HandleButton(new GHGamepadButtonEvent { Button = Pad.A, Kind = Kind.Released, PressId = id, IsCancelled = true });
            _navigator.HandleButton(new GHGamepadButtonEvent { Button = Pad.A, Kind = Kind.ShortPressed, PressId = id });
            // Assert.Single with a value checks that exactly one "activate()" is logged, the one
            // from the first press.
            Assert.Single(_host.Calls, "activate()");
        }

        [Fact]
        public void RightStickScrollsThePageAndTheDPadStepsWhereNothingLiesThatWay()
        {
            Start();
            _navigator.UpdateSticks(new GHGamepadSticks(0f, 0.5f), 0.016);
            // An unchanged value within the resend time is not sent again; neutral stops once.
            _navigator.UpdateSticks(new GHGamepadSticks(0f, 0.5f), 0.016);
            _navigator.UpdateSticks(new GHGamepadSticks(0f, 0f), 0.016);
            _navigator.UpdateSticks(new GHGamepadSticks(0f, 0f), 0.016);
            // The first deflected sample sends a scroll and its repeat is dropped. The first
            // neutral sample sends a zero scroll and the second sends nothing.
            Assert.Equal(new[] { "scroll(0,424.264,250)", "scroll(0,0,0)" }, _host.Calls);

            _host.Calls.Clear();
            // With this snapshot variant, DPadDown answers with a step call instead of a focus
            // call.
            _host.Replies["snapshot"] = Page.Replace("S~7~0~", "S~7~1~");
            Press(Pad.DPadDown);
            Assert.Equal(new[] { "snapshot(48)", "step(0,150)" }, _host.Calls);
        }

        [Fact]
        public void TextFieldOpensTheScreenKeyboardWhereOneIsAvailable()
        {
            // A temporary folder holds a recording xdg-open script and the file it writes links
            // to.
            string folder = Directory.CreateTempSubdirectory("ghweb").FullName;
            string links = Path.Combine(folder, "links");
            string opener = Path.Combine(folder, "xdg-open");
            TestFiles.WriteRecordingScript(opener, links);
            // Both variables are saved so the finally block can restore them for later tests.
            string path = Environment.GetEnvironmentVariable("PATH");
            string gamepadUi = Environment.GetEnvironmentVariable("SteamGamepadUI");
            Avalonia.Controls.Window window = null;
            GamepadTestUi.Run(() =>
            {
                try
                {
                    // The handler must exist before the window is built, since the window's
                    // content is its platform view.
                    _webView.Handler = new BorderWebViewHandler();
                    window = new Avalonia.Controls.Window { Content = _webView.Handler.PlatformView };
                    window.Show();
                    Start();
                    // Page pixels at ratio 2 in a view scaled 1.25: a 300 x 40 field is 480 x 64 view units.
                    _host.Replies["snapshot"] = Page.Replace("~1~800~600~", "~2~800~600~");
                    _host.RenderScaling = 1.25;
                    _host.Replies["activate"] = "A~t~100,20,300,40";
                    // Without SteamGamepadUI, an A on a text field enters Edit mode but shows no
                    // screen keyboard.
                    Environment.SetEnvironmentVariable("SteamGamepadUI", null);
                    Press(Pad.A);
                    Assert.Equal(GHWebNavigatorMode.Edit, _navigator.Mode);
                    Assert.False(GHScreenKeyboard.IsShown);
                    Press(Pad.B);
                    Assert.Equal(GHWebNavigatorMode.Page, _navigator.Mode);

                    Environment.SetEnvironmentVariable("SteamGamepadUI", "1");
                    // Prepending the folder with ':' puts the recording opener ahead of any system
                    // xdg-open on a Unix PATH.
                    Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
                    Press(Pad.A);
                    Assert.True(GHScreenKeyboard.IsShown);
                    // While the keyboard is shown, the hints offer it on A.
                    Assert.Contains("A Keyboard", Describe(_navigator.CurrentHints));
                    Press(Pad.B);
                    Assert.False(GHScreenKeyboard.IsShown);
                }
                finally
                {
                    window?.Close();
                    Environment.SetEnvironmentVariable("PATH", path);
                    Environment.SetEnvironmentVariable("SteamGamepadUI", gamepadUi);
                }
            });
            // The opener runs apart from the test: its two lines may come in either order.
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 20 ms for up to 5 seconds until both lines are written; the asserts
            // below fail if they never come.
            while ((!File.Exists(links) || File.ReadAllLines(links).Length < 2) && waited.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            string[] lines = File.ReadAllLines(links);
            // The open link ends with the field's size in view units: 300 × 2 ÷ 1.25 = 480 and 40
            // × 2 ÷ 1.25 = 64.
            Assert.Contains(lines, l => l.StartsWith("steam://open/keyboard?") && l.EndsWith("&Width=480&Height=64&Mode=0"));
            Assert.Contains("steam://close/keyboard", lines);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void BClosesALayerThenGoesBackThenClosesThePage()
        {
            Start();
            // The delegates capture history, back and closed, so flipping history changes what
            // CanGoBack reports on the next press.
            bool history = true;
            int back = 0, closed = 0;
            _navigator.CanGoBack = () => history;
            _navigator.GoBack = () => back++;
            _navigator.ClosePage = () => closed++;
            _host.Replies["closeLayer"] = "D~1";
            Press(Pad.B);
            // Each B first ends any edit and calls closeLayer. With the reply "D~1", B stops there
            // and takes a snapshot, without going back or closing.
            Assert.Equal(new[] { "endEdit()", "closeLayer()", "snapshot(48)" }, _host.Calls);
            Assert.Equal((0, 0), (back, closed));

            _host.Replies["closeLayer"] = "D~0";
            // With "D~0", B falls through to GoBack while history is true, and to ClosePage once
            // it is false.
            Press(Pad.B);
            Assert.Equal((1, 0), (back, closed));
            history = false;
            Press(Pad.B);
            Assert.Equal((1, 1), (back, closed));
        }

        [Fact]
        public void ToolbarTakesTheInputAndGivesItBackToThePage()
        {
            int clicked = 0;
            CustomImageButton first = new CustomImageButton();
            CustomImageButton second = new CustomImageButton();
            second.Clicked += (s, e) => clicked++;
            _ = new ContentPage { Content = new HorizontalStackLayout { first, second } };
            _toolbar.Main.AddButton(first);
            _toolbar.Main.AddButton(second);
            // This lets DPadRight move the toolbar focus from first to second.
            _toolbar.Main.HorizontalMoves = true;
            Start();

            // Without a sidebar View hands the input to the toolbar, which hides the page's ring.
            Press(Pad.View);
            Assert.Equal(GHWebNavigatorMode.Toolbar, _navigator.Mode);
            // Entering the toolbar hides the page's focus ring with setVisible(false).
            Assert.Equal(new[] { "snapshot(48)", "setVisible(false)" }, _host.Calls);
            Assert.True(first.GamepadFocused);
            Press(Pad.DPadRight);
            Press(Pad.A);
            Assert.True(second.GamepadFocused);
            Assert.Equal(1, clicked);

            _host.Calls.Clear();
            // Down from the toolbar returns to the page, which shows the ring and takes a new
            // snapshot; the toolbar button loses its focus.
            Press(Pad.DPadDown);
            Assert.Equal(GHWebNavigatorMode.Page, _navigator.Mode);
            Assert.False(second.GamepadFocused);
            Assert.Equal(new[] { "setVisible(true)", "snapshot(150)" }, _host.Calls);

            // Up where the page cannot scroll further leaves for the toolbar too.
            Press(Pad.DPadUp);
            Assert.Equal(GHWebNavigatorMode.Toolbar, _navigator.Mode);
        }

        [Fact]
        public void YInAZoneRunsItsShortcutAndActivatesTheFocusOnlyWhereThePageDeclinesIt()
        {
            Start();
            // The changed snapshot puts the focus in a zone, so Y is first offered to the page as
            // zoneShortcut('y').
            _host.Replies["snapshot"] = Page.Replace("~a~~", "~a~zy~");
            _host.Replies["zoneShortcut"] = "D~1";
            Press(Pad.Y);
            // Skip(1) drops the first logged call, leaving only what Y caused after it.
            Assert.Equal(new[] { "zoneShortcut('y')" }, _host.Calls.Skip(1));

            _host.Calls.Clear();
            // With "D~n", the page declines the shortcut, so the navigator activates the focused
            // candidate instead.
            _host.Replies["zoneShortcut"] = "D~n";
            Press(Pad.Y);
            Assert.Equal(new[] { "zoneShortcut('y')", "activate()" }, _host.Calls.Skip(1));
        }

        [Fact]
        public void HintsChangedCarriesTheHintsOfEachMode()
        {
            Start();
            List<string> published = new List<string>();
            // Each publication is recorded as text, so the whole sequence of modes compares in one
            // assertion.
            _navigator.HintsChanged += () => published.Add(Describe(_navigator.CurrentHints));
            string page = Describe(_navigator.CurrentHints);
            Assert.Equal("A Open, B Close, DPad Move, RightStick Scroll, View Toolbar, LB/RB Section, LT/RT Page, Menu Close", page);

            _host.Replies["activate"] = "A~t";
            Press(Pad.A);
            Press(Pad.B);
            Press(Pad.View);
            Press(Pad.DPadDown);
            // A on a text field publishes the Edit hints, B the page hints, View the toolbar hints
            // and DPadDown the page hints again: four publications.
            Assert.Equal(new[] { "B Done, DPad Leave", page, "A Press, B Close, DPad Move, View Page, Menu Close", page }, published);

            // A zone layer opened by the page turns the bumpers into the zone cursor.
            published.Clear();
            _host.Replies["snapshot"] = Page.Replace("~a~~", "~a~z~");
            // DPadLeft takes the new snapshot, whose zone layer swaps Section for Zone on the
            // bumpers and drops the View and trigger hints.
            Press(Pad.DPadLeft);
            Assert.Equal("A Open, B Close, DPad Move, RightStick Scroll, LB/RB Zone, Menu Close", Assert.Single(published));
        }
    }
}
