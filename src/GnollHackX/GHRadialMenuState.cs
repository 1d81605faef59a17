using System;
using System.Diagnostics;

namespace GnollHackX
{
    ///  <summary>
    ///  The state machine for one instance of the radial menu.
    ///  
    ///  Nothing in this class knows what an input event looks like or what an item
    ///  "really" is - it is pure input in, state plus effects out.
    ///  
    ///  Activation and closing reach the game through the callbacks on the menu
    ///  definition (OnActivate, OnClosed), and time must be passed in as nowTicks:
    ///  a state machine that read the clock itself could not be driven from a test.
    /// </summary>
    public sealed class GHRadialMenuState
    {
        readonly GHRadialSelector _selector = new GHRadialSelector();
        readonly GHRadialGeometry _geometry = new GHRadialGeometry();
        readonly double _ticksPerSecond;

        GHRadialMenuDefinition _def;
        GHRadialPhase _phase = GHRadialPhase.Closed;
        int _pageIndex;
        long _phaseStart;
        float _closeFromOpacity;
        float _closeFromScale = 1f;

        //  Ticks (Stopwatch ticks by default) rather than seconds.
        long _lastTick;

        float[] _weights = new float[GHRadialTuning.MaxSlotCount];
        int[] _pageHighlights = new int[0];

        //  -1 until the first page change, afterwards the page that went
        //  away (the state still reports it while _pageTransition < 1).
        int _previousPage = -1;
        long _pageChangeStart;
        int _pageDirection; //  +1 forward, -1 backward

        int _flashSlot = -1;
        int _flashPage = -1;
        long _flashStart;

        bool _wedgeTweening;
        double _wedgeFrom;
        double _wedgeTo;
        long _wedgeStart;
        int _wedgeSlot = -1;
        float _wedgeAngle;
        float _wedgeOpacity;

        bool _dirty;
        bool _needsFrame;
        bool _animatedLastTick;

        bool _pointerMode;                //  true after any mouse or touch input
        float _stickX, _stickY;            //  the last stick position, for the ghost
        int _toggleMask;                   //  which slots draw a toggle diamond right now
        bool _hasHighlightSound;
        long _lastHighlightSound;

        float _opacity;
        float _ringScale = 1f;

        //  The translucent plate behind the ring: BackdropMaxOpacity (or
        //  SeeThroughBackdropOpacity for a see-through menu) scaled by opacity.
        float _backdrop;
        float _pageTransition = 1f;
        float _flash;

        public GHRadialMenuState() : this(Stopwatch.Frequency)
        {
        }

        /// <param name="ticksPerSecond">
        /// The resolution of the nowTicks values the caller will pass.
        /// Stopwatch.Frequency by default. The unit of every Tuning duration
        /// follows from it.
        /// </param>
        public GHRadialMenuState(long ticksPerSecond)
        {
            // A non-positive rate would break every division in Seconds, so it falls back to the
            // Stopwatch rate.
            _ticksPerSecond = ticksPerSecond > 0 ? ticksPerSecond : Stopwatch.Frequency;
        }

        public GHRadialGeometry Geometry { get { return _geometry; } }
        public GHRadialMenuDefinition Definition { get { return _def; } }
        public string MenuId { get { return _def == null ? null : _def.MenuId; } }
        public GHRadialPhase Phase { get { return _phase; } }

        /// <summary>
        /// True while the menu is opening or open; false as soon as the close
        /// animation begins.
        /// </summary>
        public bool IsOpen { get { return _phase == GHRadialPhase.Opening || _phase == GHRadialPhase.Open; } }

        /// <summary>
        /// True while any part of the menu is on screen - full strength or any step of the
        /// fade-out. False only once the menu is closed.
        /// </summary>
        public bool IsVisible { get { return _phase != GHRadialPhase.Closed; } }

        public bool NeedsFrame { get { return _needsFrame; } }

        public int PageIndex { get { return _pageIndex; } }
        public int PageCount { get { return _def == null ? 0 : _def.PageCount; } }
        public GHRadialPage CurrentPage { get { return _def == null ? null : _def.GetPage(_pageIndex); } }

        public int HighlightedSlot { get { return _selector.HighlightedSlot; } }
        public GHRadialItem HighlightedItem
        {
            get { GHRadialPage page = CurrentPage; return page == null ? null : page.GetItem(_selector.HighlightedSlot); }
        }

        public bool IsMenuOpen(string menuId)
        {
            return IsOpen && _def != null && string.Equals(_def.MenuId, menuId, StringComparison.Ordinal);
        }

        public bool IsPointerMode { get { return _pointerMode; } }
        public float StickX { get { return _stickX; } }
        public float StickY { get { return _stickY; } }
        public float StickMagnitude { get { return (float)_selector.LastMagnitude; } }
        public bool IsStickArmed { get { return _selector.IsArmed; } }

        /// <summary>
        /// The hollow ghost dot under the stick - only while the pad drives the
        /// menu and the stick reads at least StickGhostMinMagnitude.
        /// </summary>
        public bool ShowStickGhost
        {
            get { return IsOpen && !_pointerMode && _selector.LastMagnitude >= GHRadialTuning.StickGhostMinMagnitude; }
        }

        public float Opacity { get { return _opacity; } }
        public float RingScale { get { return _ringScale; } }
        public float BackdropOpacity { get { return _backdrop; } }

        /// <summary>
        /// 1.0 when the view shows one page; below that it is the progress 0..1 of
        /// the slide from PreviousPageIndex onto PageIndex.
        /// </summary>
        public float PageTransition { get { return _pageTransition; } }
        public int PreviousPageIndex { get { return _pageTransition < 1f ? _previousPage : -1; } }
        public int PageDirection { get { return _pageDirection; } }
        public float FlashIntensity { get { return _flash; } }
        public int FlashSlot { get { return _flash > 0f && _flashPage == _pageIndex ? _flashSlot : -1; } }
        public float WedgeAngle { get { return _wedgeAngle; } }
        public float WedgeOpacity { get { return _wedgeOpacity; } }

        /// <summary>
        /// True while the menu is opening, closing, sliding to another page or
        /// flashing a confirmed slot.
        /// </summary>
        public bool IsAnimating { get { return _phase == GHRadialPhase.Opening || _phase == GHRadialPhase.Closing || _pageTransition < 1f || _flash > 0f; } }

        //  The animated value behind one slot's selection scale/stroke, easing over
        //  Tuning.HighlightEaseDuration while it changes. 0 for a slot out of range.
        public float GetHighlightWeight(int slot)
        {
            return slot < 0 || slot >= _weights.Length ? 0f : _weights[slot];
        }

        /// <summary>
        /// The highlight a page will get when it is next shown - the current page's
        /// own value for the current page, the remembered one otherwise.
        /// </summary>
        public int GetPageHighlight(int pageIndex)
        {
            // Out-of-range pages report -1, the same value as a page with no highlight.
            return pageIndex == _pageIndex ? _selector.HighlightedSlot : pageIndex < 0 || pageIndex >= _pageHighlights.Length ? -1 : _pageHighlights[pageIndex];
        }

        /// <summary>
        /// For inputs the state machine cannot see changing: the title text, a slot's
        /// label or cost, a toggle state. The next Tick asks for a frame.
        /// </summary>
        public void MarkDirty()
        {
            _dirty = true;
        }

        public bool Open(GHRadialMenuDefinition def, long nowTicks)
        {
            // A null definition or a page that is null refuses the open without touching any
            // state, so a failed Open leaves a visible menu as it was.
            if (def == null || def.PageCount == 0)
            {
                return false;
            }

            int largestSlots = 0;
            for (int i = 0; i < def.PageCount; i++)
            {
                if (def.Pages[i] == null)
                {
                    return false;
                }
                largestSlots = Math.Max(largestSlots, def.Pages[i].SlotCount);
            }

            //  Reopening while it is fading out continues from where it is.
            float resume = 0f;
            // Closing is the only non-closed phase in which IsOpen is false, so this branch in
            // practice captures the current fade-out value before the fields below are
            // overwritten.
            if (_phase != GHRadialPhase.Closed)
            {
                Evaluate(nowTicks);
                resume = _opacity;
            }

            _def = def;
            // Clamping keeps a bad InitialPageIndex inside 0..PageCount-1 rather than rejecting
            // the open.
            _pageIndex = Math.Max(0, Math.Min(def.PageCount - 1, def.InitialPageIndex));

            _pageHighlights = new int[def.PageCount];
            for (int i = 0; i < _pageHighlights.Length; i++)
            {
                _pageHighlights[i] = -1;
            }

            // The array only ever grows, so one allocation serves every later open with pages no
            // larger than this.
            if (_weights.Length < largestSlots)
            {
                _weights = new float[largestSlots];
            }
            else
            {
                Array.Clear(_weights, 0, _weights.Length);
            }

            // The selector starts disarmed unless the definition asks for an armed stick at open.
            _selector.Reset(!def.StickArmedAtOpen);

            _previousPage = -1;
            _pageDirection = 0;
            _pageTransition = 1f;
            _flashSlot = -1;
            _flashPage = -1;
            _flash = 0f;

            _pointerMode = false;
            _stickX = 0f;
            _stickY = 0f;

            _wedgeSlot = -1;
            _wedgeTweening = false;
            _wedgeOpacity = 0f;

            _phase = GHRadialPhase.Opening;
            // Backdating the phase start makes the open pick up at the resumed opacity, because
            // opening opacity equals its progress. For example, resuming at opacity 0.4 with
            // OpenDuration 0.2 s moves the start back by 0.08 s, so the first Evaluate yields 0.4
            // again rather than popping to 0.
            _phaseStart = nowTicks - ToTicks(resume * GHRadialTuning.OpenDuration);
            _lastTick = nowTicks;
            _toggleMask = ComputeToggleMask();

            _dirty = true;
            _animatedLastTick = false;

            Evaluate(nowTicks);
            return true;
        }

        /// <summary>
        /// Starts the close animation and invokes the definition's OnClosed right away.
        /// Calling Close() on a menu that is not open does nothing.
        /// </summary>
        public bool Close(GHRadialCloseReason reason, long nowTicks)
        {
            return Close(reason, nowTicks, false);
        }

        public bool Close(GHRadialCloseReason reason, long nowTicks, bool immediate)
        {
            if (!IsOpen)
            {
                //  The close animation is already running. An immediate close (the
                //  overlay being dismissed while the menu is still fading out) must
                //  not be swallowed by that - it needs the same teardown the Tick
                //  path would have given it.
                if (immediate && _phase == GHRadialPhase.Closing)
                {
                    FinishClose();
                }
                return false;
            }

            GHRadialMenuDefinition def = _def;
            // The definition is captured before BeginClose so the OnClosed callback goes to the
            // menu that was open. A callback that reopens the state with another definition
            // therefore cannot redirect it.
            BeginClose(nowTicks);
            if (immediate)
            {
                FinishClose();
            }
            // OnClosed runs after the phase has left Open, so a handler that asks IsOpen or
            // IsMenuOpen already sees the menu as closing.
            InvokeClosed(def, reason);
            return true;
        }

        /// <summary>
        /// Drops the state back to Closed with no animation and no callback - for a
        /// host that is tearing the whole view down rather than closing the menu.
        /// </summary>
        public void Reset()
        {
            // No OnClosed callback is raised here, and _def is kept, so MenuId still reports the
            // last menu.
            _phase = GHRadialPhase.Closed;
            _opacity = 0f;
            _backdrop = 0f;
            _ringScale = 1f;
            _pageTransition = 1f;
            _flash = 0f;
            _needsFrame = false;
            _dirty = false;
            _animatedLastTick = false;
        }

        public GHRadialApplyResult Apply(GHRadialInput input, long nowTicks)
        {
            GHRadialApplyResult result = new GHRadialApplyResult();
            if (!IsOpen)
            {
                return result;
            }

            GHRadialPage page = CurrentPage;

            switch (input)
            {
                case GHRadialInput.Confirm:
                    return Confirm(nowTicks);

                case GHRadialInput.Cancel:
                case GHRadialInput.OpenerPressed:
                    Close(GHRadialCloseReason.Cancelled, nowTicks);
                    result.Effects = GHRadialEffects.Closed;
                    result.CloseReason = GHRadialCloseReason.Cancelled;
                    return result;

                case GHRadialInput.OpenerReleased:
                {
                    //  Let go over a live item = confirm it; released anywhere else = cancel.
                    GHRadialItem item = HighlightedItem;
                    if (item == null || !item.IsEnabled)
                    {
                        Close(GHRadialCloseReason.Cancelled, nowTicks);
                        result.Effects = GHRadialEffects.Closed;
                        result.CloseReason = GHRadialCloseReason.Cancelled;
                        return result;
                    }

                    result = Confirm(nowTicks);
                    // Confirm may already have closed the menu through ClosesOnActivate. This
                    // second close only fires for items that stay open, so OnClosed is never
                    // raised twice for one release.
                    if (IsOpen)
                    {
                        //  The item chose to stay open, so the release has nothing
                        //  left to confirm - close on it now.
                        Close(GHRadialCloseReason.Confirmed, nowTicks);
                        result.Effects |= GHRadialEffects.Closed;
                        result.CloseReason = GHRadialCloseReason.Confirmed;
                    }
                    return result;
                }

                case GHRadialInput.PrevPage:
                    return GoToPage(_pageIndex - 1, nowTicks);

                case GHRadialInput.NextPage:
                    return GoToPage(_pageIndex + 1, nowTicks);

                case GHRadialInput.SwitchSet:
                {
                    int other = _def.SwitchSetPageIndex;
                    // A layout with no second set uses 0 or out-of-range values. Index 0 is
                    // excluded because the first set always starts there.
                    if (other <= 0 || other >= PageCount) //  not a two-set layout
                    {
                        return result;
                    }
                    // From the first set this jumps to the second set's start; from anywhere in
                    // the second set it returns to page 0.
                    return GoToPage(_pageIndex < other ? other : 0, nowTicks);
                }

                case GHRadialInput.PrevGroup:
                case GHRadialInput.NextGroup:
                {
                    int target = input == GHRadialInput.PrevGroup ? FindPrevGroupStart() : FindNextGroupStart();
                    return GoToPage(target, nowTicks);
                }

                case GHRadialInput.StepClockwise:
                    return HighlightResult(_selector.Step(1, page.Slots));

                case GHRadialInput.StepCounterClockwise:
                    return HighlightResult(_selector.Step(-1, page.Slots));

                case GHRadialInput.JumpNorth:
                    return HighlightResult(_selector.JumpToward(GHRadialTuning.North, page.Slots));

                case GHRadialInput.JumpSouth:
                    return HighlightResult(_selector.JumpToward(GHRadialTuning.South, page.Slots));
            }

            return result;
        }

        public GHRadialApplyResult UpdateStick(double x, double y, double dtSeconds)
        {
            if (!IsOpen)
            {
                return new GHRadialApplyResult();
            }

            // NaN or infinite axes are treated as centred, so they can never poison the magnitude,
            // the ghost position or the selector.
            if (double.IsNaN(x) || double.IsInfinity(x)) x = 0;
            if (double.IsNaN(y) || double.IsInfinity(y)) y = 0;

            //  A reading outside the dead zone is real input: the pad takes over
            //  from the pointer.
            double magnitude = Math.Sqrt(x * x + y * y);
            // A stick reading inside the dead zone never leaves pointer mode, so a resting pad
            // cannot steal the menu back from the mouse.
            if (_pointerMode && magnitude >= GHRadialTuning.CenterMagnitude)
            {
                _pointerMode = false;
                _dirty = true;
            }

            //  The ghost dot is a readout of the pad - only a change worth drawing
            //  redraws the overlay for it, so a stick resting in the dead zone does
            //  not report every reading.
            float fx = (float)x;
            float fy = (float)y;
            // This uses a Manhattan distance. For example, moving from (0.10, 0.00) to (0.13,
            // 0.02) gives 0.05, and the readout updates only if that reaches StickGhostMinMove.
            if (Math.Abs(fx - _stickX) + Math.Abs(fy - _stickY) >= GHRadialTuning.StickGhostMinMove)
            {
                _stickX = fx;
                _stickY = fy;
                if (!_pointerMode)
                {
                    _dirty = true; //  the ghost only exists while the pad drives
                }
            }

            // The stick reaches the selector even when the reading is too small to redraw the
            // ghost, so arming and dwell timing still see every sample.
            return HighlightResult(_selector.UpdateStick(x, y, dtSeconds, CurrentPage.Slots));
        }

        public GHRadialApplyResult PointerMove(float x, float y)
        {
            if (!IsOpen || !_geometry.IsValid)
            {
                return new GHRadialApplyResult();
            }

            SetPointerMode();

            float magnitude;
            double angle;
            switch (_geometry.HitTest(x, y, out magnitude, out angle))
            {
                case GHRadialHitZone.Hub:
                    return HighlightResult(_selector.SetHighlight(-1));

                case GHRadialHitZone.Ring:
                    // SlotAt is given the page's slot count so the same angle maps to a different
                    // slot on pages of different sizes.
                    return HighlightResult(_selector.SetFromPointer(GHRadialGeometry.SlotAt(angle, CurrentPage.SlotCount), CurrentPage.Slots));

                default:
                    return HighlightResult(false);
            }
        }

        public GHRadialApplyResult PointerPress(float x, float y, long nowTicks)
        {
            GHRadialApplyResult result = new GHRadialApplyResult();
            if (!IsOpen || !_geometry.IsValid)
            {
                return result;
            }

            SetPointerMode();

            //  Chips first, then dots, then the ring, then the centre and the backdrop.
            int chip = _geometry.HitTestChip(x, y);
            // Chip is a signed page offset, so it may be -1 or +1, with 0 meaning no chip was hit.
            // An offset that would leave the page range falls through to the later hit tests.
            if (chip != 0)
            {
                int target = _pageIndex + chip;
                if (target >= 0 && target < PageCount)
                {
                    return GoToPage(target, nowTicks);
                }
            }

            int start;
            int count;
            _def.GetSetRange(_pageIndex, out start, out count);

            int dot = _geometry.HitTestDot(x, y, count);
            if (dot >= 0)
            {
                // Dots are numbered within the current set, so the set's start index is added to
                // get a page index.
                return GoToPage(start + dot, nowTicks);
            }

            float magnitude;
            double angle;
            GHRadialHitZone zone = _geometry.HitTest(x, y, out magnitude, out angle);

            if (zone == GHRadialHitZone.Ring)
            {
                GHRadialPage page = CurrentPage;
                int slot = GHRadialGeometry.SlotAt(angle, page.SlotCount);
                GHRadialItem item = page.GetItem(slot);
                if (item == null)
                {
                    //  A press on an empty slot is refused; the menu stays open.
                    result.Effects = GHRadialEffects.Refused;
                    return result;
                }

                //  A tap is a click: the slot gets the highlight first, then it is confirmed.
                bool highlightChanged = _selector.SetHighlight(slot);
                result = Confirm(nowTicks);
                if (highlightChanged)
                {
                    result.Effects |= GHRadialEffects.HighlightChanged;
                }
                return result;
            }

            //  Centre and backdrop both cancel - tapping outside the wheel is how you back out.
            Close(GHRadialCloseReason.Cancelled, nowTicks);
            result.Effects = GHRadialEffects.Closed;
            result.CloseReason = GHRadialCloseReason.Cancelled;
            return result;
        }

        /// <summary>
        /// Any wheel movement turns one page - forward for positive steps, backward
        /// for negative ones.
        /// </summary>
        public GHRadialApplyResult PointerWheel(int steps, long nowTicks)
        {
            if (steps == 0 || !IsOpen)
            {
                return new GHRadialApplyResult();
            }
            return Apply(steps > 0 ? GHRadialInput.NextPage : GHRadialInput.PrevPage, nowTicks);
        }

        public void Tick(long nowTicks)
        {
            if (_phase == GHRadialPhase.Closed)
            {
                _needsFrame = false;
                _dirty = false;
                return;
            }

            // Dt is clamped to 0..MaxTickStep, so a stalled frame or a clock that steps backward
            // cannot jump the highlight weights in one tick. The open, close and slide timings use
            // absolute ticks instead and are unaffected.
            double dt = GHRadialGeometry.ClampDouble(Seconds(_lastTick, nowTicks), 0, GHRadialTuning.MaxTickStep);
            _lastTick = nowTicks;

            Evaluate(nowTicks);

            // Evaluate can finish a close animation that was in flight, so the phase is checked a
            // second time before touching the page and weights.
            if (_phase == GHRadialPhase.Closed)
            {
                _needsFrame = false;
                _dirty = false;
                return;
            }

            bool animating = IsAnimating;

            //  Highlight weights move linearly, covering the full range over
            //  HighlightEaseDuration.
            float highlightStep = GHRadialTuning.HighlightEaseDuration > 0
                ? (float)(dt / GHRadialTuning.HighlightEaseDuration)
                : 1f;

            GHRadialPage page = CurrentPage;
            int slots = page.SlotCount;
            int highlighted = _selector.HighlightedSlot;

            // The weights array can be longer than the current page, because Open sized it for the
            // largest page. Slots past this page keep whatever GoToPage snapped them to.
            for (int slot = 0; slot < slots && slot < _weights.Length; slot++)
            {
                float target = slot == highlighted ? 1f : 0f;
                _weights[slot] = MoveToward(_weights[slot], target, highlightStep);
                if (_weights[slot] != target)
                {
                    animating = true;
                }
            }

            //  The annulus wedge travels around the ring to the new slot; with no
            //  highlight it fades out where it was.
            if (highlighted != _wedgeSlot)
            {
                if (highlighted >= 0)
                {
                    double target = GHRadialGeometry.SlotCenterDegrees(highlighted, slots);
                    // A wedge that is fully faded has no on-screen position to travel from, so it
                    // appears at the target slot instead.
                    if (_wedgeOpacity <= 0f)
                    {
                        //  Fading in - arrive, do not travel.
                        _wedgeAngle = (float)target;
                        _wedgeTweening = false;
                    }
                    else
                    {
                        _wedgeFrom = _wedgeAngle;
                        // AngleDelta gives the turn from the current angle to the target, so the
                        // tween ends at an unwrapped angle. The result is normalised again in
                        // every frame below.
                        _wedgeTo = _wedgeFrom + GHRadialGeometry.AngleDelta(target, _wedgeFrom);
                        _wedgeStart = nowTicks;
                        _wedgeTweening = true;
                    }
                }
                _wedgeSlot = highlighted;
            }

            // Clearing the highlight does not stop a running tween: the wedge keeps travelling
            // while its opacity falls.
            if (_wedgeTweening)
            {
                double t = GHRadialTuning.HighlightEaseDuration > 0
                    ? GHRadialGeometry.Clamp01(Seconds(_wedgeStart, nowTicks) / GHRadialTuning.HighlightEaseDuration)
                    : 1;
                _wedgeAngle = (float)GHRadialGeometry.NormalizeDegrees(_wedgeFrom + (_wedgeTo - _wedgeFrom) * EaseOutCubic(t));
                if (t >= 1)
                {
                    _wedgeTweening = false;
                }
                else
                {
                    animating = true;
                }
            }

            float wedgeTarget = highlighted >= 0 ? 1f : 0f;
            _wedgeOpacity = MoveToward(_wedgeOpacity, wedgeTarget, highlightStep);
            if (_wedgeOpacity != wedgeTarget)
            {
                animating = true;
            }

            //  A page's engaged toggles are decided by runtime flags, which can change while
            //  the menu is open. The ring is redrawn only when the engaged set actually changed.
            if (IsOpen)
            {
                int toggleMask = ComputeToggleMask();
                if (toggleMask != _toggleMask)
                {
                    _toggleMask = toggleMask;
                    _dirty = true;
                }
            }

            //  _animatedLastTick lets the first settled tick repaint the true resting
            //  values, so an animation can never freeze mid-step on a skipped frame.
            _needsFrame = animating || _animatedLastTick || _dirty;
            _animatedLastTick = animating;
            _dirty = false;
        }

        /// <summary>
        /// At most one highlight sound per HighlightSoundMinInterval, no matter how
        /// often the highlight changes.
        /// </summary>
        public bool TryClaimHighlightSound(long nowTicks)
        {
            // The first claim always succeeds, because there is no previous sound to measure the
            // interval from.
            if (_hasHighlightSound && Seconds(_lastHighlightSound, nowTicks) < GHRadialTuning.HighlightSoundMinInterval)
            {
                return false;
            }
            _hasHighlightSound = true;
            _lastHighlightSound = nowTicks;
            return true;
        }

        public static double EaseOutCubic(double t)
        {
            t = GHRadialGeometry.Clamp01(t);
            double f = 1 - t;
            return 1 - f * f * f;
        }

        public static double EaseInQuad(double t)
        {
            t = GHRadialGeometry.Clamp01(t);
            return t * t;
        }

        public static float SmoothStep(float t)
        {
            if (t <= 0) return 0;
            if (t >= 1) return 1;
            return t * t * (3 - 2 * t);
        }

        GHRadialApplyResult Confirm(long nowTicks)
        {
            GHRadialApplyResult result = new GHRadialApplyResult();

            GHRadialPage page = CurrentPage;
            int slot = _selector.HighlightedSlot;
            GHRadialItem item = page == null ? null : page.GetItem(slot);
            result.Item = item;

            if (item == null || !item.IsEnabled)
            {
                result.Effects = GHRadialEffects.Refused;
                return result;
            }

            _flashSlot = slot;
            _flashPage = _pageIndex;
            _flashStart = nowTicks;
            _dirty = true;

            result.Effects = GHRadialEffects.Activated;

            GHRadialMenuDefinition def = _def;
            if (item.ClosesOnActivate)
            {
                //  Close first and still let the callback run, so whatever it raises
                //  (the prompt the item is answering) is not swallowed by the overlay
                //  fighting the menu for modality.
                BeginClose(nowTicks);
                result.Effects |= GHRadialEffects.Closed;
                result.CloseReason = GHRadialCloseReason.Confirmed;

                // The finally block means OnClosed still reaches the game if OnActivate throws.
                // The exception itself still propagates to the caller of Apply or PointerPress.
                try
                {
                    // The phase is already Closing here, so a handler that calls Open on this
                    // state resumes from the fade-out rather than being refused or overwritten.
                    InvokeActivate(def, item);
                }
                finally
                {
                    InvokeClosed(def, GHRadialCloseReason.Confirmed);
                }
            }
            else
            {
                //  Stay open; bring the animated values up to date before the callback runs.
                Evaluate(nowTicks);

                InvokeActivate(def, item);
            }

            return result;
        }

        GHRadialApplyResult GoToPage(int index, long nowTicks)
        {
            GHRadialApplyResult result = new GHRadialApplyResult();
            if (_def == null || index < 0 || index >= PageCount || index == _pageIndex)
            {
                return result;
            }

            //  Remember where this page was left, land on where it was left.
            _pageHighlights[_pageIndex] = _selector.HighlightedSlot;

            _previousPage = _pageIndex;
            _pageDirection = index > _pageIndex ? 1 : -1;
            _pageChangeStart = nowTicks;
            _pageIndex = index;

            // The selector gets the remembered highlight for the target page, -1 if the page was
            // never visited. It may pick a different slot from that.
            _selector.OnPageChanged(CurrentPage.Slots, _pageHighlights[index]);

            //  Snap the selection scale and the wedge - an animation across the page turn
            //  would read as one item swapping places with another.
            int highlighted = _selector.HighlightedSlot;
            // Every entry is reset, including those past this page's slot count, so stale weights
            // from a larger page cannot show if that page is revisited.
            for (int i = 0; i < _weights.Length; i++)
            {
                _weights[i] = i == highlighted ? 1f : 0f;
            }
            _wedgeSlot = highlighted;
            _wedgeTweening = false;
            _wedgeOpacity = highlighted >= 0 ? 1f : 0f;
            if (highlighted >= 0)
            {
                _wedgeAngle = (float)GHRadialGeometry.SlotCenterDegrees(highlighted, CurrentPage.SlotCount);
            }

            // Clearing the flash slot means the next Evaluate sets _flash to 0, so a confirm flash
            // does not carry across a page turn. FlashSlot also hides it through the _flashPage
            // check.
            _flashSlot = -1;
            _toggleMask = ComputeToggleMask();

            _dirty = true;

            //  Start the slide from this tick.
            Evaluate(nowTicks);

            result.Effects = GHRadialEffects.PageChanged;
            return result;
        }

        int FindNextGroupStart()
        {
            GHRadialPage current = CurrentPage;
            for (int i = _pageIndex + 1; i < PageCount; i++)
            {
                if (_def.Pages[i].GroupIndex != current.GroupIndex)
                {
                    return i;
                }
            }
            // Returning -1 makes GoToPage reject the move, so NextGroup on the last group does
            // nothing.
            return -1;
        }

        int FindPrevGroupStart()
        {
            int group = CurrentPage.GroupIndex;

            //  The first page of this group.
            int pageStart = _pageIndex;
            // Groups are found as runs of equal GroupIndex on neighbouring pages. Two runs with
            // the same index separated by another group count as different groups.
            while (pageStart > 0 && _def.Pages[pageStart - 1].GroupIndex == group)
            {
                pageStart--;
            }
            // The current group already begins at page 0, so there is no earlier group, and -1
            // makes the move a no-op.
            if (pageStart == 0)
            {
                return -1;
            }

            //  The first page of the group before it.
            int prevGroup = _def.Pages[pageStart - 1].GroupIndex;
            int prevStart = pageStart - 1;
            while (prevStart > 0 && _def.Pages[prevStart - 1].GroupIndex == prevGroup)
            {
                prevStart--;
            }
            return prevStart;
        }

        GHRadialApplyResult HighlightResult(bool changed)
        {
            GHRadialApplyResult result = new GHRadialApplyResult();
            if (changed)
            {
                _dirty = true;
                result.Effects = GHRadialEffects.HighlightChanged;
            }
            return result;
        }

        void SetPointerMode()
        {
            if (!_pointerMode)
            {
                _pointerMode = true;
                _dirty = true;
            }
        }

        void BeginClose(long nowTicks)
        {
            //  The close animation starts from the current animated values, so closing
            //  early fades out from wherever the opening animation had got to.
            Evaluate(nowTicks);
            _closeFromOpacity = _opacity;
            _closeFromScale = _ringScale;
            _phase = GHRadialPhase.Closing;
            _phaseStart = nowTicks;
            _dirty = true;

            Evaluate(nowTicks);
        }

        void FinishClose()
        {
            _phase = GHRadialPhase.Closed;
            _opacity = 0;
            _backdrop = 0;
            _pageTransition = 1;
            _flash = 0;
        }

        void Evaluate(long nowTicks)
        {
            switch (_phase)
            {
                case GHRadialPhase.Opening:
                {
                    double progress = Progress(_phaseStart, nowTicks, GHRadialTuning.OpenDuration);
                    _opacity = (float)progress;
                    // Ring scale eases out from OpenStartScale while opacity rises linearly.
                    // Opening ends with both held at exactly 1.
                    _ringScale = (float)Lerp(GHRadialTuning.OpenStartScale, 1, EaseOutCubic(progress));

                    if (progress >= 1)
                    {
                        _phase = GHRadialPhase.Open;
                        _opacity = 1;
                        _ringScale = 1;
                    }
                    break;
                }

                case GHRadialPhase.Open:
                    _opacity = 1;
                    _ringScale = 1;
                    break;

                case GHRadialPhase.Closing:
                {
                    double progress = Progress(_phaseStart, nowTicks, GHRadialTuning.CloseDuration);
                    _opacity = (float)(_closeFromOpacity * (1 - progress));
                    // EaseInQuad makes the shrink start slowly and speed up, beginning from the
                    // scale that was on screen when the close started.
                    _ringScale = (float)Lerp(_closeFromScale, GHRadialTuning.CloseEndScale, EaseInQuad(progress));

                    //  The opacity fades to 0 exactly when the progress reaches 1,
                    //  which is the moment the visibility flag flips.
                    if (progress >= 1)
                    {
                        FinishClose();
                    }
                    break;
                }

                default:
                    _opacity = 0;
                    _ringScale = 1;
                    break;
            }

            // The backdrop follows opacity linearly, so it fades with the ring and is 0 once the
            // menu is closed.
            _backdrop = (float)((_def != null && _def.SeeThrough ? GHRadialTuning.SeeThroughBackdropOpacity : GHRadialTuning.BackdropMaxOpacity) * _opacity);

            // The progress saturates at 1, and IsAnimating stops once it reaches 1.
            // PreviousPageIndex then reports -1 even though _previousPage still holds the page.
            _pageTransition = _previousPage >= 0
                ? (float)Progress(_pageChangeStart, nowTicks, GHRadialTuning.PageChangeDuration)
                : 1;

            // The flash falls linearly from 1 to 0 over ConfirmFlashDuration and stays at 0
            // afterwards, until the next confirm.
            _flash = _flashSlot >= 0
                ? (float)(1 - Progress(_flashStart, nowTicks, GHRadialTuning.ConfirmFlashDuration))
                : 0;
        }

        int ComputeToggleMask()
        {
            GHRadialPage page = CurrentPage;
            if (page == null)
            {
                return 0;
            }

            int mask = 0;
            // Only slots 0..30 fit in the int mask without touching the sign bit, so a toggle in
            // slot 31 or beyond never causes a redraw by itself.
            for (int slot = 0; slot < page.SlotCount && slot < 31; slot++)
            {
                GHRadialItem item = page.Slots[slot];
                if (item != null && item.IsToggle && item.IsOn)
                {
                    mask |= 1 << slot;
                }
            }
            return mask;
        }

        static void InvokeActivate(GHRadialMenuDefinition def, GHRadialItem item)
        {
            Action<GHRadialItem> handler = def == null ? null : def.OnActivate;
            if (handler != null)
            {
                handler(item);
            }
        }

        static void InvokeClosed(GHRadialMenuDefinition def, GHRadialCloseReason reason)
        {
            Action<GHRadialCloseReason> handler = def == null ? null : def.OnClosed;
            if (handler != null)
            {
                handler(reason);
            }
        }

        double Seconds(long fromTicks, long toTicks)
        {
            return (toTicks - fromTicks) / _ticksPerSecond;
        }

        long ToTicks(double seconds)
        {
            // For example, 0.15 s at a Stopwatch frequency of 10,000,000 gives 1,500,000 ticks.
            return (long)Math.Round(seconds * _ticksPerSecond);
        }

        double Progress(long startTicks, long nowTicks, double duration)
        {
            // A zero or negative duration means the animation completes instantly with progress 1.
            // A start time later than now clamps to 0.
            return duration > 0 ? GHRadialGeometry.Clamp01(Seconds(startTicks, nowTicks) / duration) : 1;
        }

        static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// The step never overshoots the target, so repeated ticks settle exactly on 0 or 1, which
        /// lets the equality checks in Tick end the animation.
        /// </summary>
        static float MoveToward(float value, float target, float step)
        {
            if (value < target)
            {
                return Math.Min(target, value + step);
            }
            if (value > target)
            {
                return Math.Max(target, value - step);
            }
            return value;
        }
    }
}
