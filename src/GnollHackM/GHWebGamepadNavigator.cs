using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using GnollHackX;
using Microsoft.Maui.Controls;

namespace GnollHackM
{
    /// <summary>
    /// The states of the navigation state machine. While an edit field is engaged the machine is
    /// in <see cref="Edit"/>, and the D-pad moves the caret inside it.
    /// </summary>
    public enum GHWebNavigatorMode
    {
        /// <summary>Browsing: the ring is on, B is back, X forward.</summary>
        Page = 0,
        /// <summary>The native toolbar owns the D-pad and A.</summary>
        Toolbar,
        /// <summary>A text control has been engaged by A; B leaves it.</summary>
        Edit
    }

    /// <summary>
    /// Translates controller input (<see cref="GHGamepadButtonEvent"/>, arriving on the UI
    /// thread) into operations against one <see cref="IGHWebScriptHost"/>. Page operations are
    /// queued and run one at a time.
    /// </summary>
    public sealed class GHWebGamepadNavigator
    {
        private const double RightStickScrollSpeed = 1200.0;   // CSS px/s at full deflection
        /// <summary>
        /// StickVelocity raises the deflection to this power before scaling by
        /// RightStickScrollSpeed, so small deflections scroll slowly: half deflection gives 1200 ×
        /// 0.5^1.5 ≈ 424 px/s, and full deflection gives the whole 1200.
        /// </summary>
        private const double RightStickScrollExponent = 1.5;
        /// <summary>
        /// Sent as the third scroll() argument, this is how long the page keeps applying a
        /// velocity. UpdateSticks resends a held value every StickResendSeconds (100 ms), well
        /// inside this 250 ms window, so a steady hold never lapses.
        /// </summary>
        private const int StickVelocityLifetimeMilliseconds = 250;
        private const double StickResendSeconds = 0.1;             // refresh so the lifetime holds
        private const double StickChangeThreshold = 0.05;
        /// <summary>
        /// Every call is wrapped as an immediately invoked function. It returns 'M' unless
        /// window.__gnhPad exists with v equal to 2, and otherwise returns p.&lt;call&gt;. For
        /// example, "initial()" becomes ...return p.initial();})().
        /// </summary>
        private const string ScriptPrefix = "(function(){var p=window.__gnhPad;if(!p||p.v!==2)return 'M';return p.";
        private const string ScriptSuffix = ";})()";
        /// <summary>
        /// The reply the prefix produces when the script object is absent or of another version.
        /// CallAsync answers it by injecting once and retrying.
        /// </summary>
        private const string MissingResult = "M";
        /// <summary>
        /// Replies starting with this prefix are script-side errors. CallAsync logs them and
        /// returns null, just as it does for a missing reply.
        /// </summary>
        private const string ErrorPrefix = "E~";

        private readonly GHGamepadPageNavigator _toolbar;
        private readonly WebView _webView;
        /// <summary>
        /// Pending page operations in arrival order. Only RunQueueAsync dequeues them to run, and
        /// only ClearQueue drops them.
        /// </summary>
        private readonly Queue<PendingOperation> _queue = new();
        /// <summary>
        /// Enqueue increments the slot for a counted button and ReleaseRepeatable decrements it
        /// once that copy has run or been cleared. EnqueueRepeatable refuses repeat events while
        /// the slot is above zero.
        /// </summary>
        private readonly int[] _pendingRepeatable = new int[28]; // GHGamepadButton value -> queued copies awaiting execution

        private IGHWebScriptHost _host;
        private GHWebNavigatorMode _mode;
        private bool _attached;
        private bool _toolbarAttached;
        /// <summary>
        /// Bumped by the Host setter, Detach, OnNavigating and Host_ViewChanged. An operation runs
        /// only if its stamp still matches, and the operations recheck it after their awaits, so a
        /// bump ends both queued and running work.
        /// </summary>
        private int _generation;
        /// <summary>
        /// True while RunQueueAsync is draining. It keeps Enqueue from starting a second drain loop
        /// when operations are added from inside a running operation.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set by any successful CallAsync reply and cleared whenever the page or view changes. It
        /// decides whether hiding or showing the ring is worth a page call at all.
        /// </summary>
        private bool _scriptPresent;
        /// <summary>
        /// Both flags are read by QuerySearchAsync from hasSearch() and hasArea('s'). They drive
        /// the Y and View hints and ViewAsync's sidebar branch.
        /// </summary>
        private bool _hasSearch;
        private bool _hasSide;
        /// <summary>
        /// The area letter of the last usably focused candidate. 'm' is what ArticleAsync asks
        /// area() for and 's' is the sidebar; FindTopVisible uses it to pick where focus is
        /// recovered.
        /// </summary>
        private char _lastArea = 'm';
        /// <summary>
        /// The device pixel ratio from the last snapshot. Combined with HostRenderScaling, it
        /// converts rects for the on-screen keyboard and velocities for the stick scroll; it stays
        /// 1 until the first snapshot.
        /// </summary>
        private double _devicePixelRatio = 1.0;
        private GHWebGamepadProfile _profile = GHWebGamepadProfile.CreateDefault();
        /// <summary>
        /// The PressId of the press that switched into Toolbar mode. HandleToolbarButton ignores
        /// repeats of that press, so holding the button that left the page does not go on to drive
        /// the toolbar.
        /// </summary>
        private int _toolbarEntryPressId = -1;

        // Zone cursor state seen through the page's result codes (see ZoneCallAsync); these
        // flags tailor the hints.
        private bool _zoneMode;
        private bool _rowActions;
        private bool _zoneShortcutY;
        private bool _zoneHasScroller;
        private bool _zoneLinear;

        private bool _searchQueried;
        private bool _failureLogged;

        // Arming: A is pressed on the short-press event, not on press.
        private bool _aArmed;
        /// <summary>
        /// _aPressId ties the arm to one physical press: DisarmAsync and ActivateAsync act only
        /// when their press id matches it. _aKind is the focus kind at arm time, read by
        /// ActivateAsync after the page may already be gone.
        /// </summary>
        private int _aPressId;
        private char _aKind;

        /// <summary>
        /// Set only after ShowForArea reports success, so HideKeyboard calls Hide only for a
        /// keyboard this instance opened.
        /// </summary>
        private bool _keyboardOpened;
        /// <summary>
        /// Both come from the activation reply. EditKeyboardAsync falls back to _editRect when the
        /// snapshot offers no usable fragment, and ShowKeyboard picks multi-line mode from
        /// _editMultipleLines.
        /// </summary>
        private bool _editMultipleLines;
        private string _editRect;

        /// <summary>
        /// The viewport height from the last snapshot. It feeds ScrollStep for the next snapshot
        /// request, and it is 0 before any snapshot has been read.
        /// </summary>
        private double _viewportHeight;

        // The right-stick page scroll: the page holds the velocity itself, so a change costs
        // one queued call, and the value is resent while held.
        private bool _stickScrolling;           // we believe the page is scrolling on our behalf
        private bool _stickInFlight;            // a scroll call is awaiting its reply
        /// <summary>
        /// Incremented for each stick call and by ResetStick. Only the call whose id is still
        /// current may clear _stickInFlight in its finally block.
        /// </summary>
        private int _stickCallId;
        private double _stickSentX;
        private double _stickSentY;
        /// <summary>
        /// The Stopwatch timestamp of the last stick send. UpdateSticks compares it against
        /// StickResendSeconds to decide on a refresh.
        /// </summary>
        private long _stickSentTicks;

        private IList<GHGamepadHint> _hints;

        /// <summary>
        /// The constructor builds the hints right away. With no host yet, EffectiveMode is Toolbar,
        /// so the first list is the toolbar set, and CurrentHints is never null.
        /// </summary>
        public GHWebGamepadNavigator(GHGamepadPageNavigator toolbar, WebView webView)
        {
            _toolbar = toolbar;
            _webView = webView;
            _hints = BuildHints();
        }
        /// <summary>The host the instance drives. Setting it (including to null) invalidates
        /// everything evaluatable against the previous one.</summary>
        public IGHWebScriptHost Host
        {
            get => _host;
            set
            {
                // Re-assigning the same host returns early, so it neither bumps the generation nor
                // clears the queue.
                if (ReferenceEquals(value, _host))
                {
                    return;
                }

                if (_host != null)
                {
                    // Unsubscribing the old host keeps its later view changes from invalidating
                    // work for the new one.
                    _host.ViewChanged -= Host_ViewChanged;
                }

                _host = value;
                if (_host != null)
                {
                    _host.ViewChanged += Host_ViewChanged;
                }

                // The bump makes operations already awaiting the old host return at their next
                // generation check. ClearQueue below drops those not yet started and releases
                // their repeat counts.
                _generation++;
                _scriptPresent = false;
                _zoneMode = false;
                _rowActions = false;
                _zoneShortcutY = false;
                _zoneHasScroller = false;
                _zoneLinear = false;
                ClearQueue();
                HideKeyboard();
                // Edit mode cannot survive a host change, while a Toolbar mode choice is kept as
                // it is.
                if (_mode == GHWebNavigatorMode.Edit)
                {
                    _mode = GHWebNavigatorMode.Page;
                }

                _aArmed = false;
                ResetStick();
                _failureLogged = false;
                RefreshHints();
            }
        }

        /// <summary>
        /// Navigation callbacks supplied by the owner, and each may be null. BuildHints and
        /// BackAsync call CanGoBack inside try/catch, and ForwardAsync does the same for
        /// CanGoForward.
        /// </summary>
        public Func<bool> CanGoBack { get; set; }
        public Action GoBack { get; set; }
        /// <summary>Closes the page.</summary>
        public Action ClosePage { get; set; }
        public Func<bool> CanGoForward { get; set; }
        public Action GoForward { get; set; }

        public GHWebGamepadProfile Profile
        {
            get => _profile;
            set
            {
                // A null assignment falls back to the default profile, so the rest of the class
                // reads _profile members without null checks.
                _profile = value ?? GHWebGamepadProfile.CreateDefault();
                RefreshHints();
            }
        }

        public event Action HintsChanged;
        public IList<GHGamepadHint> CurrentHints => _hints;
        public GHWebNavigatorMode Mode => EffectiveMode;

        private bool HasPage => _host is { IsReady: true };

        /// <summary>
        /// Without a ready page the toolbar is the only target, whatever _mode holds. _mode itself
        /// is left untouched, so the earlier mode comes back as soon as the host reports ready.
        /// </summary>
        private GHWebNavigatorMode EffectiveMode
        {
            get
            {
                if (!HasPage)
                {
                    return GHWebNavigatorMode.Toolbar;
                }

                return _mode;
            }
        }

        /// <summary>
        /// Subscribes to the gamepad service at most once, so repeated calls only disarm A and
        /// refresh. UpdateToolbarAttachment then hands input to the native toolbar when the
        /// effective mode is Toolbar.
        /// </summary>
        public void Attach()
        {
            if (!_attached)
            {
                GHGamepadService.StateChanged += GamepadService_StateChanged;
                _attached = true;
            }

            _aArmed = false;
            UpdateToolbarAttachment();
            RefreshHints();
        }

        /// <summary>
        /// Undoes Attach and invalidates all page work: the generation bump stops running
        /// operations, queued ones are dropped, the keyboard closes and Edit falls back to Page.
        /// _attached is false before UpdateToolbarAttachment runs, so the native toolbar is
        /// detached as well.
        /// </summary>
        public void Detach()
        {
            if (_attached)
            {
                GHGamepadService.StateChanged -= GamepadService_StateChanged;
                _attached = false;
            }

            _generation++;
            ClearQueue();
            HideKeyboard();
            if (_mode == GHWebNavigatorMode.Edit)
            {
                _mode = GHWebNavigatorMode.Page;
            }

            _aArmed = false;
            ResetStick();
            UpdateToolbarAttachment();
        }

        /// <summary>
        /// Resets every per-page cache, so the next page starts in the main area with no zone,
        /// search or sidebar flags. Both failure logs are reset so the new page can report its own
        /// first failure.
        /// </summary>
        public void OnNavigating()
        {
            _generation++;
            ClearQueue();
            HideKeyboard();
            if (_mode == GHWebNavigatorMode.Edit)
            {
                _mode = GHWebNavigatorMode.Page;
            }

            _aArmed = false;
            _scriptPresent = false;
            _searchQueried = false;
            _hasSearch = false;
            _hasSide = false;
            _lastArea = 'm';
            _zoneMode = false;
            _rowActions = false;
            _zoneShortcutY = false;
            _zoneHasScroller = false;
            _zoneLinear = false;
            _failureLogged = false;
            ResetStick();
            _host?.ResetFailureLog();
            RefreshHints();
        }

        /// <summary>The host committed a navigation. Injection happens here, after load; stale
        /// operations from the previous page are dropped by the generation counter.</summary>
        public void OnNavigated()
        {
            // Injection is queued only when a controller is usable. Otherwise the script arrives
            // later, when a CallAsync reply of 'M' triggers InjectAsync.
            if (HasPage && GHGamepadService.IsAvailable && GHGamepadService.IsEnabled)
            {
                Enqueue(PreparePageAsync);
            }

            RefreshHints();
        }

        /// <summary>The same document changed: the page state is refreshed without a full
        /// re-init.</summary>
        public void OnDocumentChanged()
        {
            // A document change is worth a refresh() when the script was already running or a
            // controller could start using it.
            if (HasPage && (_scriptPresent || (GHGamepadService.IsAvailable && GHGamepadService.IsEnabled)))
            {
                Enqueue(DocumentChangedAsync);
            }
        }

        /// <summary>
        /// RefreshHints publishes only when SameHints finds a difference, so the many calls from
        /// state changes stay quiet. It also re-evaluates toolbar attachment on every call.
        /// </summary>
        public void RefreshHints()
        {
            try
            {
                UpdateToolbarAttachment();
                IList<GHGamepadHint> hints = BuildHints();
                if (SameHints(hints, _hints))
                {
                    return;
                }

                _hints = hints;
                RaiseHintsChanged();
            }
            catch (Exception)
            {
                // UI bookkeeping only.
            }
        }

        /// <summary>
        /// Handles the host's view being replaced: the script is treated as gone and the zone flags
        /// are cleared. Unlike OnNavigating, the search and sidebar flags and _lastArea are kept,
        /// and Edit mode is not left here.
        /// </summary>
        private void Host_ViewChanged()
        {
            try
            {
                _generation++;
                _scriptPresent = false;
                _zoneMode = false;
                _rowActions = false;
                _zoneShortcutY = false;
                _zoneHasScroller = false;
                _zoneLinear = false;
                ClearQueue();
                ResetStick();
                RefreshHints();
            }
            catch (Exception)
            {
                // UI bookkeeping only.
            }
        }

        /// <summary>
        /// Runs when the controller's availability or activity changes. In Page mode the ring's
        /// visibility follows IsActive, and the hints are rebuilt and raised without the SameHints
        /// comparison.
        /// </summary>
        private void GamepadService_StateChanged()
        {
            try
            {
                UpdateToolbarAttachment();
                // The call is skipped when the script has never answered and the ring would be
                // hidden anyway.
                if (EffectiveMode == GHWebNavigatorMode.Page && (_scriptPresent || GHGamepadService.IsActive))
                {
                    bool visible = GHGamepadService.IsActive;
                    Enqueue(gen => SetVisibleAsync(gen, visible));
                }

                _hints = BuildHints();
                RaiseHintsChanged();
            }
            catch (Exception)
            {
                // UI bookkeeping only.
            }
        }

        /// <summary>
        /// The entry point for every button event, and it always returns true. While a modal page
        /// is being pushed or the system browser is open, events are claimed and dropped.
        /// </summary>
        public bool HandleButton(GHGamepadButtonEvent e)
        {
            if (GHApp.PushingModalPage || GHApp.IsSystemBrowserOpen)
            {
                return true;
            }

            try
            {
                UpdateToolbarAttachment();
                // An event that reveals the UI cancels any armed A, so its later short-press
                // cannot activate.
                if (e.RevealsUi)
                {
                    _aArmed = false;
                }

                switch (EffectiveMode)
                {
                    case GHWebNavigatorMode.Edit:
                        HandleEditButton(e);
                        break;
                    case GHWebNavigatorMode.Toolbar:
                        HandleToolbarButton(e);
                        break;
                    default:
                        HandlePageButton(e);
                        break;
                }
            }
            catch (Exception)
            {
                // A gamepad failure should never break the dialog.
            }

            return true;
        }

        /// <summary>
        /// With a profile ComposeKey, X becomes the compose action in every mode. Every X event is
        /// claimed, not just presses, so no other handler sees them; ComposeAsync is queued only on
        /// a press with a page, and from Toolbar the mode switches to Page first.
        /// </summary>
        private bool HandleCompose(GHGamepadButtonEvent e)
        {
            if (e.Button != GHGamepadButton.X || _profile.ComposeKey == null)
            {
                return false;
            }

            if (e.Kind == GHGamepadButtonEventKind.Pressed && HasPage)
            {
                if (_mode == GHWebNavigatorMode.Toolbar)
                {
                    SetMode(GHWebNavigatorMode.Page, e.PressId);
                }

                string key = _profile.ComposeKey;
                Enqueue(gen => ComposeAsync(gen, key));
            }

            return true;
        }

        private void HandlePageButton(GHGamepadButtonEvent e)
        {
            if (HandleCompose(e))
            {
                return;
            }

            // A UI-revealing event only reveals the ring, and the button's normal action is
            // skipped for it.
            if (e.RevealsUi)
            {
                Enqueue(gen => RevealAsync(gen, null));
                return;
            }

            bool pressed = e.Kind == GHGamepadButtonEventKind.Pressed;
            // The held form counts as well for buttons that act repeatedly, which are directions
            // and the bumpers.
            bool down = pressed || e.Kind == GHGamepadButtonEventKind.Repeat;

            switch (e.Button)
            {
                case GHGamepadButton.B:
                    if (pressed)
                    {
                        Enqueue(BackAsync);
                    }
                    break;
                case GHGamepadButton.View:
                    if (pressed)
                    {
                        int pressId = e.PressId;
                        // The press id is captured because ViewAsync may hand input to the
                        // toolbar, and SetMode records it there.
                        Enqueue(gen => ViewAsync(gen, pressId));
                    }
                    break;
                case GHGamepadButton.Menu:
                    if (pressed)
                    {
                        RunClosePage();
                    }
                    break;
                case GHGamepadButton.X:
                    if (pressed)
                    {
                        Enqueue(ForwardAsync);
                    }
                    break;
                default:
                    if (TryGetDirection(e.Button, out GHWebDirection dir))
                    {
                        if (down)
                        {
                            int pressId = e.PressId;
                            // Directions are repeatable, so a held stick or D-pad keeps at most
                            // one step waiting or running at a time.
                            EnqueueRepeatable(e, gen => DirectionAsync(gen, dir, pressId));
                        }
                    }
                    else
                    {
                        int pressId = e.PressId;
                        switch (e.Button)
                        {
                            case GHGamepadButton.A:
                                if (pressed)
                                {
                                    // A works in three queued steps that keep their order: the
                                    // press arms once a snapshot confirms usable focus, a
                                    // cancelled release disarms, and the short-press event
                                    // activates.
                                    Enqueue(gen => ArmAsync(gen, pressId));
                                }
                                else if (e.Kind == GHGamepadButtonEventKind.Released && e.IsCancelled)
                                {
                                    Enqueue(gen => DisarmAsync(pressId));
                                }
                                else if (e.Kind == GHGamepadButtonEventKind.ShortPressed)
                                {
                                    Enqueue(gen => ActivateAsync(gen, pressId));
                                }
                                break;
                            case GHGamepadButton.Y:
                                if (pressed)
                                {
                                    Enqueue(SearchAsync);
                                }
                                break;
                            case GHGamepadButton.LB:
                            case GHGamepadButton.RB:
                                if (down)
                                {
                                    // dir is -1 for LB and 1 for RB. A repeat event produces
                                    // sectionRepeat true, which BumperAsync ignores inside a zone.
                                    int sectionDir = e.Button == GHGamepadButton.LB ? -1 : 1;
                                    // In the zone layer LB/RB are the zone cursor; elsewhere they
                                    // jump sections.
                                    bool sectionRepeat = !pressed; // the held form of one step, not two
                                    EnqueueRepeatable(e, gen => BumperAsync(gen, sectionDir, sectionRepeat));
                                }
                                break;
                            case GHGamepadButton.LT:
                            case GHGamepadButton.RT:
                                if (pressed)
                                {
                                    // LT turns a page back (-1) and RT forward (1). Triggers do
                                    // not repeat here.
                                    int pageDir = e.Button == GHGamepadButton.LT ? -1 : 1;
                                    Enqueue(gen => TriggerAsync(gen, pageDir));
                                }
                                break;
                            case GHGamepadButton.L3:
                                if (pressed)
                                {
                                    // The profile string names the page function to run.
                                    string l3Call = _profile.L3Call;
                                    if (!string.IsNullOrEmpty(l3Call))
                                    {
                                        Enqueue(gen => SimpleCallAsync(gen, l3Call));
                                    }
                                }
                                break;
                        }
                    }
                    break;
            }
        }

        private void HandleEditButton(GHGamepadButtonEvent e)
        {
            if (HandleCompose(e))
            {
                return;
            }

            bool pressed = e.Kind == GHGamepadButtonEventKind.Pressed;
            switch (e.Button)
            {
                case GHGamepadButton.B:
                    if (pressed)
                    {
                        Enqueue(EndEditOperationAsync);
                    }
                    break;
                case GHGamepadButton.A:
                    if (e.Kind == GHGamepadButtonEventKind.ShortPressed)
                    {
                        // Only the short-press event opens the keyboard; press and repeat events
                        // of A do nothing in Edit mode.
                        Enqueue(EditKeyboardAsync);
                    }
                    break;
                case GHGamepadButton.LB:
                case GHGamepadButton.RB:
                    if (pressed)
                    {
                        int zoneDir = e.Button == GHGamepadButton.LB ? -1 : 1;
                        // RevealsUi is captured now because the queued operation runs after the
                        // event object has moved on.
                        bool zoneReveals = e.RevealsUi;
                        Enqueue(gen => EditZoneAsync(gen, zoneDir, zoneReveals));
                    }
                    else if (e.RevealsUi)
                    {
                        Enqueue(gen => RevealAsync(gen, null));
                    }
                    break;
                case GHGamepadButton.LT:
                case GHGamepadButton.RT:
                    // At a field boundary the page turn ends the edit first.
                    if (pressed)
                    {
                        int caretDir = e.Button == GHGamepadButton.LT ? -1 : 1;
                        bool caretReveals = e.RevealsUi;
                        Enqueue(gen => EditTriggerAsync(gen, caretDir, caretReveals));
                    }
                    else if (e.RevealsUi)
                    {
                        Enqueue(gen => RevealAsync(gen, null));
                    }
                    break;
                default:
                    // A revealing D-pad press first tries the caret through
                    // EditRevealDirectionAsync, while other revealing events simply reveal the
                    // ring.
                    if (e.RevealsUi)
                    {
                        if (pressed && TryGetDirection(e.Button, out GHWebDirection revealDir))
                        {
                            Enqueue(gen => EditRevealDirectionAsync(gen, revealDir));
                        }
                        else
                        {
                            Enqueue(gen => RevealAsync(gen, null));
                        }
                    }
                    else if (e.Button == GHGamepadButton.Menu)
                    {
                        if (pressed)
                        {
                            RunClosePage();
                        }
                    }
                    else if (TryGetDirection(e.Button, out GHWebDirection dir) &&
                             (pressed || e.Kind == GHGamepadButtonEventKind.Repeat))
                    {
                        // D-pad inside a text edit is the caret, press and hold; at the field's
                        // boundary the edit ends and focus moves.
                        EnqueueRepeatable(e, gen => DirectionAsync(gen, dir, e.PressId));
                    }
                    break;
            }
        }

        private void HandleToolbarButton(GHGamepadButtonEvent e)
        {
            if (HandleCompose(e))
            {
                return;
            }

            // Revealing events go straight to the native toolbar, which does its own revealing.
            if (e.RevealsUi)
            {
                _toolbar.HandleButton(e);
                return;
            }

            if (e.Kind == GHGamepadButtonEventKind.Repeat && e.PressId == _toolbarEntryPressId)
            {
                // Repeats of the press that entered the toolbar are ignored.
                return;
            }

            switch (e.Button)
            {
                case GHGamepadButton.B:
                    if (e.Kind == GHGamepadButtonEventKind.Pressed)
                    {
                        Enqueue(BackAsync);
                    }
                    break;
                case GHGamepadButton.X:
                    if (e.Kind == GHGamepadButtonEventKind.Pressed)
                    {
                        Enqueue(ForwardAsync);
                    }
                    break;
                case GHGamepadButton.Menu:
                    if (e.Kind == GHGamepadButtonEventKind.Pressed)
                    {
                        RunClosePage();
                    }
                    break;
                default:
                    // With a page, Down or View returns to the page, Up is swallowed and other
                    // buttons drive the toolbar. Without a page, everything not handled above goes
                    // to the toolbar.
                    if (HasPage)
                    {
                        switch (e.Button)
                        {
                            case GHGamepadButton.DPadDown:
                            case GHGamepadButton.LeftStickDown:
                                if (e.Kind == GHGamepadButtonEventKind.Pressed)
                                {
                                    // The mode switches at once, so the following events already
                                    // route to the page before ReturnToPageAsync has run.
                                    SetMode(GHWebNavigatorMode.Page, e.PressId);
                                    Enqueue(gen => ReturnToPageAsync(gen, false));
                                }
                                break;
                            case GHGamepadButton.View:
                                if (e.Kind == GHGamepadButtonEventKind.Pressed)
                                {
                                    SetMode(GHWebNavigatorMode.Page, e.PressId);
                                    Enqueue(gen => ReturnToPageAsync(gen, true));
                                }
                                break;
                            case GHGamepadButton.DPadUp:
                            case GHGamepadButton.LeftStickUp:
                                // Toolbar is the top; nothing above it.
                                break;
                            default:
                                _toolbar.HandleButton(e);
                                break;
                        }

                        break;
                    }

                    _toolbar.HandleButton(e);
                    break;
            }
        }

        /// <summary>
        /// Maps D-pad and left-stick buttons onto the same four directions. For any other button,
        /// dir is set to Up only to fill the out parameter, and false is returned.
        /// </summary>
        private static bool TryGetDirection(GHGamepadButton button, out GHWebDirection dir)
        {
            switch (button)
            {
                case GHGamepadButton.DPadUp:
                case GHGamepadButton.LeftStickUp:
                    dir = GHWebDirection.Up;
                    return true;
                case GHGamepadButton.DPadDown:
                case GHGamepadButton.LeftStickDown:
                    dir = GHWebDirection.Down;
                    return true;
                case GHGamepadButton.DPadLeft:
                case GHGamepadButton.LeftStickLeft:
                    dir = GHWebDirection.Left;
                    return true;
                case GHGamepadButton.DPadRight:
                case GHGamepadButton.LeftStickRight:
                    dir = GHWebDirection.Right;
                    return true;
                default:
                    dir = GHWebDirection.Up;
                    return false;
            }
        }

        #region Mode and queue

        /// <summary>
        /// Does nothing for the current mode. Entering Toolbar remembers the press id, and every
        /// real change disarms A and refreshes hints, which also re-evaluates toolbar attachment.
        /// </summary>
        private void SetMode(GHWebNavigatorMode mode, int pressId)
        {
            if (mode == _mode)
            {
                return;
            }

            _mode = mode;
            if (mode == GHWebNavigatorMode.Toolbar)
            {
                _toolbarEntryPressId = pressId;
            }

            _aArmed = false;
            RefreshHints();
        }

        /// <summary>
        /// Keeps the native toolbar attached exactly while this navigator is attached and the
        /// effective mode is Toolbar, acting only when that condition flips. Attaching hides the
        /// page ring; detaching clears the toolbar's focus visuals and re-shows the ring to match
        /// the controller's activity.
        /// </summary>
        private void UpdateToolbarAttachment()
        {
            bool shouldAttach = _attached && EffectiveMode == GHWebNavigatorMode.Toolbar;
            if (shouldAttach == _toolbarAttached)
            {
                return;
            }

            _toolbarAttached = shouldAttach;
            if (shouldAttach)
            {
                if (HasPage && _scriptPresent)
                {
                    Enqueue(gen => SetVisibleAsync(gen, false));
                }

                _toolbar.Attach();
            }
            else
            {
                _toolbar.Detach();
                _toolbar.Main.Focus.ClearVisuals();
                if (_attached && HasPage && (_scriptPresent || GHGamepadService.IsActive))
                {
                    bool visible = GHGamepadService.IsActive;
                    Enqueue(gen => SetVisibleAsync(gen, visible));
                }
            }
        }

        /// <summary>
        /// Stamps the operation with the current generation and starts the drain loop if none is
        /// running. The loop is not awaited, and it runs on the calling thread until its first
        /// incomplete await.
        /// </summary>
        private void Enqueue(Func<int, Task> run, int button = -1)
        {
            if (button >= 0 && button < _pendingRepeatable.Length)
            {
                _pendingRepeatable[button]++;
            }

            _queue.Enqueue(new PendingOperation { Run = run, Generation = _generation, Button = button });
            if (!_running)
            {
                _ = RunQueueAsync();
            }
        }

        /// <summary>
        /// Presses always queue. A repeat is dropped while a copy for the same button is still
        /// queued or running, so holding Down faster than a page round trip yields one step per
        /// completed round trip instead of a growing backlog.
        /// </summary>
        private void EnqueueRepeatable(GHGamepadButtonEvent e, Func<int, Task> run)
        {
            int button = (int)e.Button;
            if (e.Kind == GHGamepadButtonEventKind.Repeat && _pendingRepeatable[button] > 0)
            {
                // A fast hold must not build a backlog: repeats wait for the previous copy to
                // have been executed (or discarded).
                return;
            }

            Enqueue(run, button);
        }

        /// <summary>
        /// A single sequential loop: operations queued while an await is pending are picked up by
        /// this same loop. Stale operations are dequeued without running, but still release their
        /// repeat slot.
        /// </summary>
        private async Task RunQueueAsync()
        {
            if (_running)
            {
                return;
            }

            _running = true;
            try
            {
                while (_queue.Count > 0)
                {
                    PendingOperation op = _queue.Dequeue();
                    try
                    {
                        if (op.Generation == _generation)
                        {
                            await op.Run(op.Generation);
                        }
                    }
                    catch (Exception)
                    {
                        // One failed step must not stall the rest of the queue.
                    }
                    finally
                    {
                        ReleaseRepeatable(op.Button);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _running = false;
            }
        }

        /// <summary>
        /// Drops queued operations and their repeat counts. An operation already running is not
        /// affected here; it ends through its own generation checks.
        /// </summary>
        private void ClearQueue()
        {
            while (_queue.Count > 0)
            {
                PendingOperation op = _queue.Dequeue();
                ReleaseRepeatable(op.Button);
            }
        }

        private void ReleaseRepeatable(int button)
        {
            // The lower bound keeps stray releases, such as the -1 of non-repeatable operations,
            // from driving a count negative.
            if (button >= 0 && button < _pendingRepeatable.Length && _pendingRepeatable[button] > 0)
            {
                _pendingRepeatable[button]--;
            }
        }

        #endregion

        #region Page communication

        /// <summary>
        /// One page round-trip, guarded by the script's version stamp and error protocol. Returns
        /// the decoded result, or null when the call could not be completed (stale generation,
        /// missing page, script error) so that every caller bails out on "null". A page whose
        /// injected version does not match is re-injected once before the operation is dropped.
        /// </summary>
        private async Task<string> CallAsync(int generation, string call)
        {
            // The host is read once, so the whole round trip uses one instance; the generation
            // checks catch a swap made meanwhile.
            IGHWebScriptHost host = _host;
            if (host == null || !host.IsReady || generation != _generation)
            {
                return null;
            }

            string script = ScriptPrefix + call + ScriptSuffix;
            // ConfigureAwait(true) resumes on the captured context, the same one the button events
            // arrive on, which the unsynchronized fields of this class are shared with.
            string result = GHWebSpatialNavigation.NormalizeScriptResult(await host.EvaluateAsync(script).ConfigureAwait(true));
            if (generation != _generation)
            {
                return null;
            }

            // At most one re-injection per call. If the retry still answers 'M', the call is
            // logged and reported as null.
            if (result == MissingResult)
            {
                bool injected = await InjectAsync(generation).ConfigureAwait(true);
                if (!injected)
                {
                    return null;
                }

                result = GHWebSpatialNavigation.NormalizeScriptResult(await host.EvaluateAsync(script).ConfigureAwait(true));
                if (generation != _generation)
                {
                    return null;
                }

                // After a re-injection the page-level flags have to be read again.
                // QuerySearchAsync is queued behind the current operation rather than run inline,
                // and only if no query has answered yet.
                if (result != null && result != MissingResult && !_searchQueried)
                {
                    // The cached flags have not been read from this page yet.
                    Enqueue(QuerySearchAsync);
                }
            }

            // Null, still-missing and error replies are logged, at most once per page, and
            // reported as null so that every caller bails out.
            if (result == null || result == MissingResult || result.StartsWith(ErrorPrefix, StringComparison.Ordinal))
            {
                LogFailure(call, result);
                return null;
            }

            // Any good reply proves the script is running, and callers use this flag to decide
            // whether visibility calls are worthwhile.
            _scriptPresent = true;
            return result;
        }

        /// <summary>
        /// Evaluates the host's page script and ignores its result. True means only that a script
        /// existed and the generation did not change while it ran.
        /// </summary>
        private async Task<bool> InjectAsync(int generation)
        {
            IGHWebScriptHost host = _host;
            string script = host?.PageScript;
            if (string.IsNullOrEmpty(script))
            {
                LogFailure("inject", "no page script");
                return false;
            }

            await host.EvaluateAsync(script).ConfigureAwait(true);
            return generation == _generation;
        }

        /// <summary>
        /// Only the first failure is written until _failureLogged is reset. The call's name is the
        /// text before the first '(', so 'focus(3,7)' is logged as 'focus' and arguments never
        /// reach the log; a '(' at index 0 logs the whole call.
        /// </summary>
        private void LogFailure(string call, string result)
        {
            if (_failureLogged)
            {
                return;
            }

            _failureLogged = true;
            int paren = call != null ? call.IndexOf('(') : -1;
            string name = paren > 0 ? call.Substring(0, paren) : call;
            GHApp.MaybeWriteGHLog("GHWebGamepadNavigator: " + name + " failed: " + (result ?? "no result"), false, null, false);
        }

        #endregion

        #region Operations

        /// <summary>
        /// Asks the page for its state, passing a scroll step derived from the last known viewport
        /// height. The reply's ratio, viewport, focused area and zone flags are cached, and hints
        /// refresh when the area or the flags change.
        /// </summary>
        private async Task<GHWebSnapshot> SnapshotAsync(int generation)
        {
            double step = GHWebSpatialNavigation.ScrollStep(_viewportHeight);
            string result = await CallAsync(generation, "snapshot(" + Num(step) + ")").ConfigureAwait(true);
            if (result == null)
            {
                return null;
            }

            if (!GHWebSnapshot.TryParse(result, out GHWebSnapshot snapshot))
            {
                LogFailure("snapshot", "unparsable result");
                return null;
            }

            _devicePixelRatio = snapshot.DevicePixelRatio;
            _viewportHeight = snapshot.ViewportHeight;
            // The area is noted only for a usable focus, so _lastArea keeps its old value while
            // nothing is focused.
            if (GHWebSpatialNavigation.HasUsableFocus(snapshot))
            {
                NoteArea(snapshot.Candidates[snapshot.FocusPosition].Area);
            }

            NoteZoneState(snapshot.ZoneMode, snapshot.HasRowActions, snapshot.HasZoneShortcutY,
                snapshot.ZoneHasScroller, snapshot.ZoneIsLinear);
            return snapshot;
        }

        /// <summary>
        /// A page call whose reply carries zone state flags (zone, zoneMove, zoneSide,
        /// zoneShortcut, rowActions); the flags are noted when they parse.
        /// </summary>
        private async Task<string> ZoneCallAsync(int generation, string call)
        {
            string result = await CallAsync(generation, call).ConfigureAwait(true);
            // The flags are applied only when the reply parses and the generation still matches. A
            // reply without flags leaves the cached zone state alone.
            if (generation == _generation && GHWebSnapshot.TryParseResultFlags(result, out bool zoneMode, out bool rowActions, out bool zoneShortcutY, out bool zoneHasScroller, out bool zoneLinear))
            {
                NoteZoneState(zoneMode, rowActions, zoneShortcutY, zoneHasScroller, zoneLinear);
            }

            return result;
        }

        /// <summary>
        /// Hints are rebuilt only when at least one of the five flags differs from the cache.
        /// </summary>
        private void NoteZoneState(bool zoneMode, bool rowActions, bool zoneShortcutY, bool zoneHasScroller, bool zoneLinear)
        {
            if (zoneMode == _zoneMode && rowActions == _rowActions && zoneShortcutY == _zoneShortcutY && zoneHasScroller == _zoneHasScroller && zoneLinear == _zoneLinear)
            {
                return;
            }

            _zoneMode = zoneMode;
            _rowActions = rowActions;
            _zoneShortcutY = zoneShortcutY;
            _zoneHasScroller = zoneHasScroller;
            _zoneLinear = zoneLinear;
            RefreshHints();
        }

        /// <summary>
        /// The shared start of most operations. When the ring is hidden the operation only reveals
        /// it and returns null, so a first press never both reveals and acts.
        /// </summary>
        private async Task<GHWebSnapshot> BeginAsync(int generation)
        {
            GHWebSnapshot snapshot = await SnapshotAsync(generation).ConfigureAwait(true);
            if (snapshot == null)
            {
                return null;
            }

            if (snapshot.RingHidden)
            {
                await RevealAsync(generation, snapshot).ConfigureAwait(true);
                return null;
            }

            return snapshot;
        }

        private Task<string> SetVisibleAsync(int generation, bool visible)
        {
            return CallAsync(generation, visible ? "setVisible(true)" : "setVisible(false)");
        }

        /// <summary>
        /// The position is an index into this snapshot's candidates and is sent together with its
        /// Seq.
        /// </summary>
        private Task<string> FocusAsync(int generation, GHWebSnapshot snapshot, int position)
        {
            return CallAsync(generation, "focus(" + Int(snapshot.Seq) + "," + Int(position) + ")");
        }

        /// <summary>
        /// Runs after a navigation: inject, initial(), set the ring's visibility, then read the
        /// search and sidebar flags. Each step ends the chain when the one before it failed, and
        /// the ring is visible only with an active controller in Page mode.
        /// </summary>
        private async Task PreparePageAsync(int generation)
        {
            bool injected = await InjectAsync(generation).ConfigureAwait(true);
            if (!injected)
            {
                return;
            }

            string initial = await CallAsync(generation, "initial()").ConfigureAwait(true);
            if (initial == null)
            {
                return;
            }

            bool visible = GHGamepadService.IsActive && EffectiveMode == GHWebNavigatorMode.Page;
            string state = await SetVisibleAsync(generation, visible).ConfigureAwait(true);
            if (state == null)
            {
                return;
            }

            await QuerySearchAsync(generation).ConfigureAwait(true);
        }

        /// <summary>
        /// _searchQueried is set as soon as hasSearch() answers, so CallAsync will not queue
        /// another query. Only 'D~1' reads as true; any other reply, including a null from hasArea,
        /// reads as false.
        /// </summary>
        private async Task QuerySearchAsync(int generation)
        {
            string hasSearch = await CallAsync(generation, "hasSearch()").ConfigureAwait(true);
            if (hasSearch == null)
            {
                return;
            }

            _searchQueried = true;
            bool searchFlag = hasSearch == "D~1";
            string hasSide = await CallAsync(generation, "hasArea('s')").ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }

            bool sideFlag = hasSide == "D~1";
            if (searchFlag != _hasSearch || sideFlag != _hasSide)
            {
                _hasSearch = searchFlag;
                _hasSide = sideFlag;
                RefreshHints();
            }
        }

        private void NoteArea(char area)
        {
            if (area == _lastArea)
            {
                return;
            }

            _lastArea = area;
            RefreshHints();
        }

        /// <summary>
        /// View cascades: in a zone it leaves the layer, with a sidebar not yet focused it moves
        /// there, and otherwise it hands input to the toolbar. A failed snapshot (null) skips only
        /// the zone branch, so the cached sidebar flags still apply.
        /// </summary>
        private async Task ViewAsync(int generation, int pressId)
        {
            GHWebSnapshot s = await SnapshotAsync(generation).ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }

            // In a zone, View leaves the zone layer.
            if (s is { ZoneMode: true })
            {
                // zone('c') leaves the layer, and the ring is shown again when a controller is
                // active.
                await ZoneCallAsync(generation, "zone('c')").ConfigureAwait(true);
                if (generation == _generation && GHGamepadService.IsActive)
                {
                    await SetVisibleAsync(generation, true).ConfigureAwait(true);
                }

                return;
            }

            // With a sidebar, View moves to the sidebar.
            if (_hasSide && _lastArea != 's')
            {
                string raised = await CallAsync(generation, "area('s')").ConfigureAwait(true);
                if (generation != _generation)
                {
                    return;
                }

                // A reply starting with 'F~' other than 'F~n' means focus moved into the sidebar.
                // Any other reply falls through to the toolbar hand-off below.
                if (raised != null && raised.StartsWith("F~", StringComparison.Ordinal) && raised != "F~n")
                {
                    NoteArea('s');
                    if (GHGamepadService.IsActive)
                    {
                        await SetVisibleAsync(generation, true).ConfigureAwait(true);
                    }

                    return;
                }
            }

            // Otherwise hand input to the toolbar.
            SetMode(GHWebNavigatorMode.Toolbar, pressId);
        }

        /// <summary>
        /// Runs after the mode has already switched to Page. In a zone, zone('r') is sent;
        /// otherwise a View press also brings focus back to the main area, while Down outside a
        /// zone stops here.
        /// </summary>
        private async Task ReturnToPageAsync(int generation, bool view)
        {
            GHWebSnapshot s = await SnapshotAsync(generation).ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }

            if (s is { ZoneMode: true })
            {
                await ZoneCallAsync(generation, "zone('r')").ConfigureAwait(true);
                return;
            }

            if (view)
            {
                await ArticleAsync(generation).ConfigureAwait(true);
            }
        }

        private async Task ArticleAsync(int generation)
        {
            // Back to the main area; 'F~n' means the page did not move.
            string result = await CallAsync(generation, "area('m')").ConfigureAwait(true);
            if (result != null && result.StartsWith("F~", StringComparison.Ordinal) && result != "F~n")
            {
                NoteArea('m');
            }
        }

        /// <summary>
        /// Shows the ring. When nothing usable is focused, no initial focus is pending and no zone
        /// is open, the topmost visible candidate of the last area is focused first. A failed focus
        /// call aborts, but finding no candidate (top -1) still shows the ring.
        /// </summary>
        private async Task RevealAsync(int generation, GHWebSnapshot snapshot)
        {
            if (snapshot == null)
            {
                snapshot = await SnapshotAsync(generation).ConfigureAwait(true);
                if (snapshot == null)
                {
                    return;
                }
            }

            if (!GHWebSpatialNavigation.HasUsableFocus(snapshot) && !snapshot.InitialPending && !snapshot.ZoneMode)
            {
                int top = GHWebSpatialNavigation.FindTopVisible(snapshot, _lastArea);
                if (top >= 0 && await FocusAsync(generation, snapshot, top).ConfigureAwait(true) == null)
                {
                    return;
                }
            }

            string state = await SetVisibleAsync(generation, true).ConfigureAwait(true);
            if (state != null && snapshot.ZoneMode)
            {
                // The hints follow the new state.
                await SnapshotAsync(generation).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// LT/RT page the view by dir. In a zone layer, any edit ends first and the trigger goes to
        /// the zone as a shortcut; only a reply value of 'n' lets the ordinary page() call follow.
        /// </summary>
        private async Task TriggerAsync(int generation, int dir)
        {
            GHWebSnapshot s = await BeginAsync(generation).ConfigureAwait(true);
            if (s == null)
            {
                return;
            }

            if (s.ZoneMode)
            {
                if (s.Editing)
                {
                    await EndEditAsync(generation).ConfigureAwait(true);
                }

                string shortcut = await ZoneCallAsync(generation, dir < 0 ? "zoneShortcut('lt')" : "zoneShortcut('rt')").ConfigureAwait(true);
                if (shortcut == null || generation != _generation || GHWebSnapshot.ResultValue(shortcut) != "n")
                {
                    return;
                }
            }

            await CallAsync(generation, "page(" + Int(dir) + ")").ConfigureAwait(true);
        }

        /// <summary>
        /// LB/RB in the zone layer move the zone cursor; elsewhere they jump sections. In the
        /// zone layer a hold moves no further than the single step.
        /// </summary>
        private async Task BumperAsync(int generation, int dir, bool repeat)
        {
            GHWebSnapshot s = await BeginAsync(generation).ConfigureAwait(true);
            if (s == null)
            {
                return;
            }

            if (!s.ZoneMode)
            {
                await CallAsync(generation, "section(" + Int(dir) + ")").ConfigureAwait(true);
                return;
            }

            // repeat is true for auto-repeat events. Inside a zone they stop here, while section
            // jumps above repeat freely.
            if (repeat)
            {
                return;
            }

            if (s.Editing)
            {
                await EndEditAsync(generation).ConfigureAwait(true);
            }

            await ZoneCallAsync(generation, dir < 0 ? "zone('p')" : "zone('n')").ConfigureAwait(true);
        }

        /// <summary>
        /// LB/RB while editing: in a zone the edit ends and the zone cursor moves; otherwise a
        /// press that reveals a hidden ring reveals it.
        /// </summary>
        private async Task EditZoneAsync(int generation, int dir, bool revealsUi)
        {
            GHWebSnapshot s = await SnapshotAsync(generation).ConfigureAwait(true);
            if (s == null || generation != _generation)
            {
                return;
            }

            if (!s.ZoneMode)
            {
                if (revealsUi)
                {
                    await RevealAsync(generation, s).ConfigureAwait(true);
                }

                return;
            }

            // The edit ends before the cursor moves, and the ring is then shown again when a
            // controller is active.
            await EndEditAsync(generation).ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }

            await ZoneCallAsync(generation, dir < 0 ? "zone('p')" : "zone('n')").ConfigureAwait(true);
            if (generation == _generation && GHGamepadService.IsActive)
            {
                await SetVisibleAsync(generation, true).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// LT/RT while editing. Outside a zone they only reveal. In a zone, caret('s') or
        /// caret('e') is sent, and only a 'D~0' reply ends the edit, shows the ring and runs the
        /// ordinary TriggerAsync for the same direction.
        /// </summary>
        private async Task EditTriggerAsync(int generation, int dir, bool revealsUi)
        {
            GHWebSnapshot s = await SnapshotAsync(generation).ConfigureAwait(true);
            if (s == null || generation != _generation)
            {
                return;
            }

            if (!s.ZoneMode)
            {
                if (revealsUi)
                {
                    await RevealAsync(generation, s).ConfigureAwait(true);
                }

                return;
            }

            string caretResult = await CallAsync(generation, dir < 0 ? "caret('s')" : "caret('e')").ConfigureAwait(true);
            if (caretResult != "D~0" || generation != _generation)
            {
                return;
            }

            await EndEditAsync(generation).ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }

            if (GHGamepadService.IsActive)
            {
                await SetVisibleAsync(generation, true).ConfigureAwait(true);
            }

            await TriggerAsync(generation, dir).ConfigureAwait(true);
        }

        /// <summary>
        /// A revealing direction while editing: if the page moved the caret it stays editing;
        /// otherwise the ring is revealed.
        /// </summary>
        private async Task EditRevealDirectionAsync(int generation, GHWebDirection dir)
        {
            string result = await CallAsync(generation, "caret('" + CaretMove(dir) + "')").ConfigureAwait(true);
            // 'D~1' means the caret moved and the edit stays. Any other reply, including null,
            // reveals the ring, provided the generation holds.
            if (result == "D~1" || generation != _generation)
            {
                return;
            }

            await RevealAsync(generation, null).ConfigureAwait(true);
        }

        /// <summary>
        /// Gives the one-letter caret() argument for a direction; Right is the default branch.
        /// </summary>
        private static string CaretMove(GHWebDirection dir)
        {
            switch (dir)
            {
                case GHWebDirection.Up:
                    return "u";
                case GHWebDirection.Down:
                    return "d";
                case GHWebDirection.Left:
                    return "l";
                default:
                    return "r";
            }
        }

        /// <summary>
        /// Runs a profile-named call, currently L3's, after the reveal check. In a zone a fresh
        /// snapshot follows so the hints match whatever the call changed.
        /// </summary>
        private async Task SimpleCallAsync(int generation, string call)
        {
            GHWebSnapshot s = await BeginAsync(generation).ConfigureAwait(true);
            if (s == null)
            {
                return;
            }

            await CallAsync(generation, call).ConfigureAwait(true);
            if (s.ZoneMode)
            {
                // The call may have ended the layer; hints follow the new state.
                await SnapshotAsync(generation).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// The zone layer's directions: Up/Down move within the zone, Left/Right move to its
        /// sides.
        /// </summary>
        private async Task ZoneDirectionAsync(int generation, GHWebSnapshot s, GHWebDirection dir, int pressId)
        {
            switch (dir)
            {
                case GHWebDirection.Up:
                case GHWebDirection.Down:
                    // zoneMove gets the direction and a step from the snapshot's viewport height,
                    // formatted invariantly with up to three decimals.
                    double step = GHWebSpatialNavigation.ScrollStep(s.ViewportHeight);
                    int verticalDir = dir == GHWebDirection.Up ? -1 : 1;
                    string moved = await ZoneCallAsync(generation, "zoneMove(" + Int(verticalDir) + "," + Num(step) + ")").ConfigureAwait(true);
                    if (dir == GHWebDirection.Up && GHWebSnapshot.ResultValue(moved) == "x"
                        && generation == _generation)
                    {
                        // Up past the zone's top hands input to the toolbar.
                        SetMode(GHWebNavigatorMode.Toolbar, pressId);
                    }

                    break;
                case GHWebDirection.Left:
                    await ZoneCallAsync(generation, "zoneSide(-1)").ConfigureAwait(true);
                    break;
                default:
                    await ZoneCallAsync(generation, "zoneSide(1)").ConfigureAwait(true);
                    break;
            }
        }

        /// <summary>
        /// The steps run in order: caret movement in Edit mode, the reveal check, ending any
        /// page-side edit, zone directions, focus recovery, slider adjustment, a spatial target,
        /// and finally a one-step scroll when nothing lies in that direction.
        /// </summary>
        private async Task DirectionAsync(int generation, GHWebDirection dir, int pressId)
        {
            if (_mode == GHWebNavigatorMode.Edit)
            {
                // The D-pad is the caret while a field is engaged; a field boundary ends the
                // edit and then does what a plain D-pad press would have done.
                string result = await CallAsync(generation, "caret('" + CaretMove(dir) + "')").ConfigureAwait(true);
                if (result == "D~1" || generation != _generation)
                {
                    return;
                }

                // When the caret hits a field boundary the edit ends, and the same direction
                // continues below as a plain page move.
                await EndEditAsync(generation).ConfigureAwait(true);
                if (generation != _generation)
                {
                    return;
                }
            }

            GHWebSnapshot s = await BeginAsync(generation).ConfigureAwait(true);
            if (s == null)
            {
                return;
            }

            // The page can report an edit while _mode is not Edit. That edit is ended and a new
            // snapshot taken, because the focus data from before may be out of date.
            if (s.Editing)
            {
                await EndEditAsync(generation).ConfigureAwait(true);
                s = await SnapshotAsync(generation).ConfigureAwait(true);
                if (s == null)
                {
                    return;
                }
            }

            if (s.ZoneMode)
            {
                await ZoneDirectionAsync(generation, s, dir, pressId).ConfigureAwait(true);
                return;
            }

            // With no usable focus, the press only focuses the top visible candidate. When there
            // is none, it falls through to FindTarget and scrolling.
            if (!GHWebSpatialNavigation.HasUsableFocus(s))
            {
                int top = GHWebSpatialNavigation.FindTopVisible(s, _lastArea);
                if (top >= 0)
                {
                    await FocusAsync(generation, s, top).ConfigureAwait(true);
                    return;
                }
            }
            else if (s.FocusKind == 's')
            {
                // Left/Right on a slider adjust its value.
                if (dir == GHWebDirection.Left || dir == GHWebDirection.Right)
                {
                    await CallAsync(generation, dir == GHWebDirection.Left ? "adjust(-1)" : "adjust(1)").ConfigureAwait(true);
                    return;
                }
            }

            // FindTarget returns -1 when no candidate lies in that direction, and the code then
            // scrolls by one step instead.
            int target = GHWebSpatialNavigation.FindTarget(s, dir);
            if (target >= 0)
            {
                await FocusAsync(generation, s, target).ConfigureAwait(true);
                return;
            }

            double page = GHWebSpatialNavigation.ScrollStep(s.ViewportHeight);
            switch (dir)
            {
                case GHWebDirection.Down:
                    await CallAsync(generation, "step(0," + Num(page) + ")").ConfigureAwait(true);
                    break;
                case GHWebDirection.Up:
                    string moved = await CallAsync(generation, "step(0," + Num(-page) + ")").ConfigureAwait(true);
                    // A 'D~0' reply to an upward step hands input to the toolbar, the same exit
                    // ZoneDirectionAsync takes on an 'x' reply.
                    if (moved == "D~0" && generation == _generation)
                    {
                        SetMode(GHWebNavigatorMode.Toolbar, pressId);
                    }

                    break;
                case GHWebDirection.Left:
                    await CallAsync(generation, "step(" + Num(-page) + ",0)").ConfigureAwait(true);
                    break;
                default:
                    await CallAsync(generation, "step(" + Num(page) + ",0)").ConfigureAwait(true);
                    break;
            }
        }

        /// <summary>
        /// Runs for the A press. Without a visible ring or usable focus the press only reveals and
        /// stays disarmed; otherwise it remembers the press and the focus kind for ActivateAsync.
        /// </summary>
        private async Task ArmAsync(int generation, int pressId)
        {
            GHWebSnapshot s = await SnapshotAsync(generation).ConfigureAwait(true);
            if (s == null)
            {
                return;
            }

            if (s.RingHidden || !GHWebSpatialNavigation.HasUsableFocus(s))
            {
                _aArmed = false;
                await RevealAsync(generation, s).ConfigureAwait(true);
                return;
            }

            _aArmed = true;
            _aPressId = pressId;
            _aKind = s.FocusKind;
        }

        private Task DisarmAsync(int pressId)
        {
            // A tap that escalated to a hold must not activate on release.
            if (_aPressId == pressId)
            {
                _aArmed = false;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Prepares a user gesture on the host, then activates the focused element.
        /// </summary>
        private async Task<string> ActivateFocusAsync(int generation)
        {
            IGHWebScriptHost host = _host;
            if (host is { IsReady: true })
            {
                await host.PrepareUserGestureAsync().ConfigureAwait(true);
            }

            return await CallAsync(generation, "activate()").ConfigureAwait(true);
        }

        private async Task ActivateAsync(int generation, int pressId)
        {
            // Only the press that armed may activate, and disarming first makes a duplicate
            // short-press event do nothing.
            if (!_aArmed || _aPressId != pressId)
            {
                return;
            }

            _aArmed = false;
            // The kind is copied before the await, since a later press's ArmAsync can overwrite
            // _aKind meanwhile.
            char kind = _aKind;
            string result = await ActivateFocusAsync(generation).ConfigureAwait(true);
            if (result != null)
            {
                // On success the reply chooses the follow-up, such as entering an edit or a click
                // sound, and a fresh snapshot updates the hints and the cached state.
                HandleActivation(result);
                await SnapshotAsync(generation).ConfigureAwait(true);
            }
            else if (generation != _generation && kind == 'a' && _attached)
            {
                // Anchors are already navigating.
                GHApp.PlayButtonClickedSound();
            }
        }

        /// <summary>
        /// Replies with another head, fewer than two parts or a kind longer than one letter are
        /// ignored. For example, 'A~t~10,20,300,24' enters single-line edit over that rect, 'A~c'
        /// only plays the click sound, and unknown kinds do nothing.
        /// </summary>
        private void HandleActivation(string result)
        {
            // A~<k>[~rect]
            string[] parts = result.Split('~');
            if (parts.Length < 2 || parts[0] != "A" || parts[1].Length != 1)
            {
                return;
            }

            switch (parts[1][0])
            {
                case 'm': // multi-line input
                {
                    EnterEdit(true, parts.Length > 2 ? parts[2] : null);
                    break;
                }
                case 't': // text input
                {
                    EnterEdit(false, parts.Length > 2 ? parts[2] : null);
                    break;
                }
                case 's': // slider
                {
                    GHApp.PlayButtonClickedSound();
                    break;
                }
                case 'c':
                case 'g':
                {
                    GHApp.PlayButtonClickedSound();
                    break;
                }
            }
        }

        private async Task SearchAsync(int generation)
        {
            GHWebSnapshot s = await BeginAsync(generation).ConfigureAwait(true);
            if (s == null)
            {
                return;
            }

            // Zone row actions, then the zone's Y shortcut; otherwise the page's Search action.
            if (s.HasRowActions)
            {
                await ZoneCallAsync(generation, "rowActions()").ConfigureAwait(true);
                return;
            }

            if (s.HasZoneShortcutY)
            {
                string shortcut = await ZoneCallAsync(generation, "zoneShortcut('y')").ConfigureAwait(true);
                if (shortcut == null || generation != _generation)
                {
                    return;
                }

                // The reply "n" (the shortcut is not supported) makes Y activate the focused
                // element instead; any other reply is the shortcut's own action.
                if (GHWebSnapshot.ResultValue(shortcut) == "n")
                {
                    string unsupportedFallback = await ActivateFocusAsync(generation).ConfigureAwait(true);
                    if (unsupportedFallback != null)
                    {
                        HandleActivation(unsupportedFallback);
                    }
                }

                return;
            }

            // Without zone bindings search() is called, and its reply is handled like an
            // activation, so a text reply enters edit mode.
            string result = await CallAsync(generation, "search()").ConfigureAwait(true);
            if (result != null)
            {
                HandleActivation(result);
            }
        }

        /// <summary>
        /// X: move to the page element marked with the profile's compose key and activate it,
        /// as A on it would. A page with no such mark declines (F~n).
        /// </summary>
        private async Task ComposeAsync(int generation, string key)
        {
            // Any edit ends first so that focusMarked runs from browsing.
            if (_mode == GHWebNavigatorMode.Edit)
            {
                await EndEditAsync(generation).ConfigureAwait(true);
                if (generation != _generation)
                {
                    return;
                }
            }

            GHWebSnapshot s = await SnapshotAsync(generation).ConfigureAwait(true);
            if (s == null)
            {
                return;
            }

            // Str quotes both arguments: key c with fallback x gives focusMarked('c','x'), and
            // without a fallback the call takes the key alone.
            string fallback = _profile.ComposeFallback;
            string call = fallback != null
                ? "focusMarked(" + Str(key) + "," + Str(fallback) + ")"
                : "focusMarked(" + Str(key) + ")";
            string found = await CallAsync(generation, call).ConfigureAwait(true);
            if (found == null || found == "F~n" || generation != _generation)
            {
                return;
            }

            bool active = GHGamepadService.IsActive;
            // With an active controller the ring is shown before activation, and a failed show
            // aborts the compose.
            if (active && await SetVisibleAsync(generation, true).ConfigureAwait(true) == null)
            {
                return;
            }

            string result = await ActivateFocusAsync(generation).ConfigureAwait(true);
            if (result != null)
            {
                HandleActivation(result);
            }
        }

        /// <summary>
        /// The reply of refresh() is ignored, but a generation change still stops the flags from
        /// being read again for a page that is gone.
        /// </summary>
        private async Task DocumentChangedAsync(int generation)
        {
            await CallAsync(generation, "refresh()").ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }

            await QuerySearchAsync(generation).ConfigureAwait(true);
        }

        private Task ForwardAsync(int generation)
        {
            // Forward needs no page, so it is not gated on one.
            try
            {
                // Running inside the queue means Forward waits for earlier operations and is
                // skipped once the generation has moved on.
                if (generation == _generation && CanGoForward != null && CanGoForward() && GoForward != null)
                {
                    GHApp.PlayButtonClickedSound();
                    GoForward.Invoke();
                }
            }
            catch (Exception)
            {
                // A navigation glitch should not break the dialog.
            }

            return Task.CompletedTask;
        }

        private async Task BackAsync(int generation)
        {
            // Back first steps out of an edit and an open layer.
            if (HasPage && _scriptPresent && EffectiveMode != GHWebNavigatorMode.Toolbar)
            {
                bool editing = _mode == GHWebNavigatorMode.Edit;
                // endEdit() is asked even outside Edit mode, and a 'D~1' reply means the page
                // ended an edit.
                string ended = await CallAsync(generation, "endEdit()").ConfigureAwait(true);
                if (generation != _generation)
                {
                    return;
                }

                // When we were in Edit mode the edit counts as ended whatever the page replied, so
                // B always leaves Edit mode here.
                if (editing || ended == "D~1")
                {
                    HideKeyboard();
                    if (_mode == GHWebNavigatorMode.Edit)
                    {
                        SetMode(GHWebNavigatorMode.Page, -1);
                    }

                    await SnapshotAsync(generation).ConfigureAwait(true);
                    return;
                }

                // closeLayer() is tried only when endEdit() answered at all. A null reply skips it
                // and goes to history navigation.
                string layer = ended != null ? await CallAsync(generation, "closeLayer()").ConfigureAwait(true) : null;
                if (generation != _generation)
                {
                    return;
                }

                if (layer == "D~1")
                {
                    await SnapshotAsync(generation).ConfigureAwait(true);
                    return;
                }
            }

            // The off-page chain is history back, then the profile's BackFallback, then closing
            // the page. It is also reached directly in Toolbar mode or before the script has
            // answered.
            bool hasHistory = false;
            try
            {
                hasHistory = CanGoBack != null && CanGoBack();
            }
            catch (Exception)
            {
                // No navigation history to speak of.
            }

            if (hasHistory && GoBack != null)
            {
                GHApp.PlayButtonClickedSound();
                GoBack.Invoke();
            }
            else if (_profile.BackFallback is { } backFallback)
            {
                RunBackFallback(backFallback);
            }
            else
            {
                RunClosePage();
            }
        }

        /// <summary>
        /// B in an edit field: the edit ends and the page state is read again.
        /// </summary>
        private async Task EndEditOperationAsync(int generation)
        {
            await EndEditAsync(generation).ConfigureAwait(true);
            await SnapshotAsync(generation).ConfigureAwait(true);
        }

        /// <summary>
        /// Ends the edit on the page, closes the keyboard and leaves Edit mode. The local cleanup
        /// runs even when the page call failed, as long as the generation holds.
        /// </summary>
        private async Task EndEditAsync(int generation)
        {
            await CallAsync(generation, "endEdit()").ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }

            HideKeyboard();
            if (_mode == GHWebNavigatorMode.Edit)
            {
                SetMode(GHWebNavigatorMode.Page, -1);
            }
        }

        /// <summary>
        /// A while editing shows the on-screen keyboard over the field; when the page is no
        /// longer editing, A activates the focused element instead.
        /// </summary>
        private async Task EditKeyboardAsync(int generation)
        {
            GHWebSnapshot s = await SnapshotAsync(generation).ConfigureAwait(true);
            if (s == null)
            {
                return;
            }

            if (!s.Editing)
            {
                HideKeyboard();
                SetMode(GHWebNavigatorMode.Page, -1);
                string activated = await ActivateFocusAsync(generation).ConfigureAwait(true);
                if (activated != null)
                {
                    HandleActivation(activated);
                }

                return;
            }

            // The keyboard is placed over the first non-empty fragment of the focused candidate,
            // and the rect remembered at activation is the fallback.
            if (s.FocusPosition >= 0 && s.FocusPosition < s.Candidates.Count)
            {
                foreach (GHWebRect rect in s.Candidates[s.FocusPosition].Fragments)
                {
                    if (!rect.IsEmpty)
                    {
                        FocusNativeView();
                        ShowKeyboard(rect.X, rect.Y, rect.Width, rect.Height);
                        return;
                    }
                }
            }

            if (TryParseRect(_editRect, out double x, out double y, out double width, out double height))
            {
                FocusNativeView();
                ShowKeyboard(x, y, width, height);
            }
        }

        /// <summary>
        /// Called from an activation reply: it records the multi-line flag and rect, switches to
        /// Edit with press id -1 because no press is tied to it, moves native focus there, and
        /// opens the keyboard only when the rect parses.
        /// </summary>
        private void EnterEdit(bool multipleLines, string rect)
        {
            _editMultipleLines = multipleLines;
            _editRect = rect;
            SetMode(GHWebNavigatorMode.Edit, -1);
            FocusNativeView();
            if (TryParseRect(rect, out double x, out double y, out double width, out double height))
            {
                ShowKeyboard(x, y, width, height);
            }
        }

        /// <summary>
        /// Moves native focus into the WebView host.
        /// </summary>
        private void FocusNativeView()
        {
            try
            {
                _host?.FocusNative();
            }
            catch (Exception)
            {
                // Native internals only.
            }
        }

        /// <summary>
        /// Rect values are scaled by the device pixel ratio over the host's render scaling. A ratio
        /// of 2 with scaling 2 leaves them unchanged, and a ratio of 3 with scaling 1.5 doubles
        /// them.
        /// </summary>
        private void ShowKeyboard(double x, double y, double width, double height)
        {
            double scale = _devicePixelRatio / HostRenderScaling();
            GHScreenKeyboardMode mode = _editMultipleLines ? GHScreenKeyboardMode.Multiline : GHScreenKeyboardMode.Text;
            if (GHScreenKeyboard.ShowForArea(_webView, x * scale, y * scale, width * scale, height * scale, mode))
            {
                _keyboardOpened = true;
            }
        }

        private void HideKeyboard()
        {
            if (!_keyboardOpened)
            {
                return;
            }

            _keyboardOpened = false;
            GHScreenKeyboard.Hide();
        }

        /// <summary>
        /// Expects exactly four comma-separated invariant numbers, and the style rejects
        /// whitespace, exponents and thousands separators. '12.5,40,300,24' parses, while
        /// '12,40,300' fails on the count with every output 0.
        /// </summary>
        private static bool TryParseRect(string text, out double x, out double y, out double width, out double height)
        {
            x = y = width = height = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string[] parts = text.Split(',');
            if (parts.Length != 4)
            {
                return false;
            }

            const NumberStyles style = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            return double.TryParse(parts[0], style, CultureInfo.InvariantCulture, out x) &&
                   double.TryParse(parts[1], style, CultureInfo.InvariantCulture, out y) &&
                   double.TryParse(parts[2], style, CultureInfo.InvariantCulture, out width) &&
                   double.TryParse(parts[3], style, CultureInfo.InvariantCulture, out height);
        }

        /// <summary>
        /// Render scaling of the WebView host, or 1 when it reports no usable value.
        /// </summary>
        private double HostRenderScaling()
        {
            double scaling = _host?.RenderScaling ?? 1d;
            return scaling > 0 && !double.IsNaN(scaling) && !double.IsInfinity(scaling) ? scaling : 1d;
        }

        /// <summary>
        /// The right-stick page scroll. Called with the current stick snapshot and the seconds
        /// since the previous sample; the page owns the motion from there.
        /// </summary>
        public void UpdateSticks(GHGamepadSticks sticks, double dtSeconds)
        {
            try
            {
                bool attached = _attached && HasPage;
                double vx = 0;
                double vy = 0;
                // The velocity stays zero unless the navigator is attached to a ready page, the
                // stick is off neutral, the controller is active and neither a modal push nor the
                // system browser is in the way.
                if (attached && !sticks.IsNeutral &&
                    GHGamepadService.IsActive && !GHApp.PushingModalPage && !GHApp.IsSystemBrowserOpen)
                {
                    vx = StickVelocity(sticks.RightX);
                    vy = StickVelocity(sticks.RightY);
                }

                if (vx == 0 && vy == 0)
                {
                    if (_stickScrolling && attached && !_stickInFlight)
                    {
                        // Neutral: tell the page the scroll is over.
                        SendStickVelocity(0, 0);
                    }

                    return; // the page stops itself after its lifetime when this goes quiet
                }

                // A neutral sample skips the stop while a call is in flight. Since _stickScrolling
                // stays true, the first neutral sample after that call returns sends the stop.
                if (_stickInFlight)
                {
                    return; // one call at a time; the next sample carries the value anyway
                }

                long now = Stopwatch.GetTimestamp();
                // Changes of 60 px/s or less wait for the periodic refresh. Going from 1200 to
                // 1150 px/s waits up to 100 ms, while dropping to 1000 px/s is sent at once.
                const double changeThreshold = 60.0;
                bool valueChanged = !_stickScrolling ||
                    Math.Abs(vx - _stickSentX) > changeThreshold ||
                    Math.Abs(vy - _stickSentY) > changeThreshold;
                // StickResendSeconds times Stopwatch.Frequency converts the 0.1 s refresh interval
                // into timestamp ticks.
                bool heldTooLong = now - _stickSentTicks >= (long)(StickResendSeconds * Stopwatch.Frequency);
                if (valueChanged || heldTooLong)
                {
                    SendStickVelocity(vx, vy);
                }
            }
            catch (Exception)
            {
                // A gamepad failure must not wedge the timer that carries the rest of the dialog.
            }
        }

        /// <summary>
        /// A signed power curve: an axis of -0.25 gives -(1200 × 0.25^1.5) = -150 px/s, and exactly
        /// 0 returns 0.
        /// </summary>
        private static double StickVelocity(float axis)
        {
            if (axis == 0)
            {
                return 0;
            }

            double speed = RightStickScrollSpeed * Math.Pow(Math.Abs(axis), RightStickScrollExponent);
            return axis < 0 ? -speed : speed;
        }

        /// <summary>
        /// async void, started from the stick timer without being awaited, so every exception is
        /// caught inside. It bypasses the operation queue and uses the current generation.
        /// </summary>
        private async void SendStickVelocity(double vx, double vy)
        {
            int callId = ++_stickCallId;
            try
            {
                bool stop = vx == 0 && vy == 0;
                // The scrolling state is set before awaiting, so a neutral sample seen while
                // the call waits still takes the stop branch.
                _stickInFlight = true;
                _stickScrolling = !stop;
                _stickSentX = vx;
                _stickSentY = vy;
                _stickSentTicks = Stopwatch.GetTimestamp();

                string call;
                if (stop)
                {
                    call = "scroll(0,0,0)";
                }
                else
                {
                    // Velocity is CSS px/s; the page takes device pixels.
                    double scale = HostRenderScaling() / _devicePixelRatio;
                    call = "scroll(" + Num(vx * scale) + "," + Num(vy * scale) + "," + Int(StickVelocityLifetimeMilliseconds) + ")";
                }

                await CallAsync(_generation, call).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // The page-side motion stops on its own when the sticks do.
            }
            finally
            {
                // Only the latest call clears the in-flight flag.
                if (callId == _stickCallId)
                {
                    _stickInFlight = false;
                }
            }
        }

        /// <summary>
        /// Clears every piece of stick-scroll bookkeeping, so the next non-neutral sample is
        /// sent rather than deduplicated against a pre-reset velocity.
        /// </summary>
        private void ResetStick()
        {
            // Bumping the call id makes an older in-flight call leave _stickInFlight alone when it
            // finishes.
            _stickCallId++;
            _stickInFlight = false;
            _stickScrolling = false;
            _stickSentX = 0;
            _stickSentY = 0;
            _stickSentTicks = 0;
        }

        #endregion

        #region Hints and helpers

        /// <summary>
        /// The hints depend on EffectiveMode, on navigation history and on the cached page flags.
        /// The order of the Add calls is the order SameHints compares.
        /// </summary>
        private IList<GHGamepadHint> BuildHints()
        {
            var hints = new List<GHGamepadHint>();
            bool pageBack = false;
            bool canForward = false;
            try
            {
                pageBack = CanGoBack != null && CanGoBack();
                canForward = CanGoForward != null && CanGoForward();
            }
            catch (Exception)
            {
                // Keep the labels as they are.
            }

            // The profile owns what B is labeled without page history.
            GHWebGamepadProfile profile = _profile;
            string offPageBack = pageBack ? "Back" : profile.BackFallbackLabel;
            bool hasCompose = profile.ComposeKey != null;

            switch (EffectiveMode)
            {
                case GHWebNavigatorMode.Page:
                    hints.Add(new GHGamepadHint(GHGamepadButton.A, "Open"));
                    hints.Add(new GHGamepadHint(GHGamepadButton.B, offPageBack));
                    // With a compose key, X is never labeled Forward, which matches HandleCompose
                    // claiming X; a null ComposeLabel leaves X unlabeled.
                    if (hasCompose)
                    {
                        if (profile.ComposeLabel != null)
                        {
                            hints.Add(new GHGamepadHint(GHGamepadButton.X, profile.ComposeLabel));
                        }
                    }
                    else if (canForward)
                    {
                        hints.Add(new GHGamepadHint(GHGamepadButton.X, "Forward"));
                    }
                    hints.Add(GHGamepadHint.ForSymbol(GHGamepadHintSymbol.DPad, "Move"));
                    hints.Add(GHGamepadHint.ForSymbol(GHGamepadHintSymbol.RightStick, "Scroll"));
                    if (!_zoneMode)
                    {
                        // View is not offered inside a zone here. Otherwise its label says where
                        // ViewAsync will go next: the sidebar, or the toolbar.
                        hints.Add(new GHGamepadHint(GHGamepadButton.View, _hasSide && _lastArea != 's' ? "Sidebar" : "Toolbar"));
                    }

                    // Zone-bound Y wins the label over Search.
                    if (_zoneMode && _rowActions)
                    {
                        hints.Add(new GHGamepadHint(GHGamepadButton.Y, profile.RowActionsLabel));
                    }
                    else if (_zoneMode && _zoneShortcutY)
                    {
                        hints.Add(new GHGamepadHint(GHGamepadButton.Y, profile.ZoneShortcutYLabel));
                    }
                    else if (_hasSearch)
                    {
                        hints.Add(new GHGamepadHint(GHGamepadButton.Y, profile.SearchLabel));
                    }
                    hints.Add(GHGamepadHint.Pair(GHGamepadButton.LB, GHGamepadButton.RB,
                        _zoneMode ? profile.ZoneLabel : profile.SectionLabel));
                    // The triggers read "Page" outside a zone or in a zone with a scroller. A
                    // linear zone with a Y shortcut uses the profile's label when it has one, and
                    // otherwise the triggers get no hint.
                    if (!_zoneMode || _zoneHasScroller)
                    {
                        hints.Add(GHGamepadHint.Pair(GHGamepadButton.LT, GHGamepadButton.RT, "Page"));
                    }
                    else if (_zoneLinear && _zoneShortcutY && profile.ZoneLinearTriggersLabel != null)
                    {
                        hints.Add(GHGamepadHint.Pair(GHGamepadButton.LT, GHGamepadButton.RT, profile.ZoneLinearTriggersLabel));
                    }
                    if (profile.L3Label != null && !string.IsNullOrEmpty(profile.L3Call))
                    {
                        hints.Add(new GHGamepadHint(GHGamepadButton.L3, profile.L3Label));
                    }
                    hints.Add(new GHGamepadHint(GHGamepadButton.Menu, profile.CloseLabel));
                    break;
                case GHWebNavigatorMode.Edit:
                    hints.Add(new GHGamepadHint(GHGamepadButton.B, "Done"));
                    // In a zone the D-pad moves the caret. Outside one, the label describes the
                    // boundary behaviour, and LT/RT appear only in zones, matching
                    // EditTriggerAsync.
                    hints.Add(GHGamepadHint.ForSymbol(GHGamepadHintSymbol.DPad, _zoneMode ? "Cursor" : "Leave"));
                    if (_zoneMode)
                    {
                        hints.Add(GHGamepadHint.Pair(GHGamepadButton.LT, GHGamepadButton.RT, "Start/End"));
                    }
                    if (GHScreenKeyboard.IsAvailable)
                    {
                        hints.Add(new GHGamepadHint(GHGamepadButton.A, "Keyboard"));
                    }
                    break;
                default:
                    hints.Add(new GHGamepadHint(GHGamepadButton.A, "Press"));
                    hints.Add(new GHGamepadHint(GHGamepadButton.B, offPageBack));
                    if (hasCompose)
                    {
                        if (HasPage && profile.ComposeLabel != null)
                        {
                            hints.Add(new GHGamepadHint(GHGamepadButton.X, profile.ComposeLabel));
                        }
                    }
                    else if (canForward)
                    {
                        hints.Add(new GHGamepadHint(GHGamepadButton.X, "Forward"));
                    }
                    hints.Add(GHGamepadHint.ForSymbol(GHGamepadHintSymbol.DPad, "Move"));
                    // View is offered only with a page, because returning from the toolbar needs
                    // one.
                    if (HasPage)
                    {
                        hints.Add(new GHGamepadHint(GHGamepadButton.View, "Page"));
                    }

                    hints.Add(new GHGamepadHint(GHGamepadButton.Menu, profile.CloseLabel));
                    break;
            }

            return hints;
        }

        /// <summary>
        /// Compares the lists field by field in order. Two nulls are equal, while one null against
        /// a list is not.
        /// </summary>
        private static bool SameHints(IList<GHGamepadHint> a, IList<GHGamepadHint> b)
        {
            if (a == null || b == null)
            {
                return ReferenceEquals(a, b);
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                GHGamepadHint x = a[i];
                GHGamepadHint y = b[i];
                if (x.Button != y.Button || x.Label != y.Label || x.Hold != y.Hold || x.HasButton2 != y.HasButton2 ||
                    x.Button2 != y.Button2 || x.Symbol != y.Symbol || x.Highlight != y.Highlight || x.LineBreakBefore != y.LineBreakBefore)
                {
                    return false;
                }
            }

            return true;
        }

        private void RaiseHintsChanged()
        {
            // The delegate is copied before the call, and an exception thrown by a subscriber is
            // swallowed.
            Action changed = HintsChanged;
            if (changed == null)
            {
                return;
            }

            try
            {
                changed();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Menu closes the current page; a failure must not break the dialog.
        /// </summary>
        private void RunClosePage()
        {
            try
            {
                ClosePage?.Invoke();
            }
            catch (Exception)
            {
                // A navigation glitch should not break the dialog.
            }
        }

        /// <summary>Runs the profile's back fallback; a failure in it is swallowed.</summary>
        private static void RunBackFallback(Action fallback)
        {
            try
            {
                fallback();
            }
            catch (Exception)
            {
                // A navigation glitch should not break the dialog.
            }
        }

        /// <summary>
        /// Invariant culture, up to three decimals and no grouping: 1234.56789 gives '1234.568' and
        /// -0.5 gives '-0.5'.
        /// </summary>
        private static string Num(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string Int(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Str(string value)
        {
            // Builds a single-quoted script literal. Backslashes are escaped before quotes so the
            // added escapes are not doubled: it's becomes 'it\'s', and null becomes ''.
            return "'" + (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        /// <summary>
        /// Button holds the GHGamepadButton value for repeatable operations and -1 for the
        /// uncounted ones. Generation is the stamp RunQueueAsync compares before running.
        /// </summary>
        private sealed class PendingOperation
        {
            public Func<int, Task> Run;
            public int Generation;
            public int Button;
        }

        #endregion
    }
}
