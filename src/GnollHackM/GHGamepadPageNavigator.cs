/*
 * Turns controller button events and stick samples into focus movement, activation and scrolling
 * on one page. Each Layer owns an ordered list of focusable views, and the navigator routes input
 * to the first overlay whose shown delegate returns true, falling back to the main layer. A and X
 * take effect only on a short press whose Pressed event of the same press id armed them, so a
 * press that only placed or revealed the focus does nothing more. The page owner registers views
 * into layers, calls Attach to follow gamepad state changes, passes every button event to
 * HandleButton and calls UpdateSticks each frame with the elapsed time.
 */
using System;
using System.Collections.Generic;
using GnollHackX;
using Microsoft.Maui.Controls;

namespace GnollHackM
{
    /// <summary>
    /// Gamepad navigation for a page. The D-pad and the left stick move the focus, and left and right adjust value controls.
    /// A activates, X runs a secondary action and B goes back. LB and RB jump between section starts, or scroll the content
    /// by a page on pages without section stops. LT and RT jump to the first or last view. An overlay layer takes over the
    /// focus while it is shown. While the gamepad is active, the right stick scrolls the content, and larger deflections
    /// scroll faster (RightStickScrollSpeed, RightStickScrollExponent).
    /// </summary>
    public sealed class GHGamepadPageNavigator
    {
        /// <summary>
        /// The main layer has no shown delegate, so IsShown always reports it shown and
        /// FindShownLayer falls back to it when no overlay is shown.
        /// </summary>
        private readonly Layer _main = new Layer(null);
        /// <summary>
        /// Overlays are checked in the order they were added; when two are shown at once, the
        /// earlier one takes the input.
        /// </summary>
        private readonly List<Layer> _overlays = new List<Layer>();
        /// <summary>
        /// The layer that last drew focus visuals; UpdateActiveLayer compares it with the shown
        /// layer to detect a switch and clear the old visuals.
        /// </summary>
        private Layer _active;
        private bool _attached;
        /// <summary>
        /// A is armed by its Pressed event and fires on the ShortPressed event with the same press
        /// id; a busy page, a layer switch, a closed dropdown, a revealing event or a cancelled
        /// release disarms it.
        /// </summary>
        private bool _aArmed;
        private int _aPressId;
        /// <summary>
        /// X follows the same arming rule as A, and is armed only when the focused entry has a
        /// secondary action.
        /// </summary>
        private bool _xArmed;
        private int _xPressId;
        /// <summary>
        /// Remember the button and press id whose press closed a picker dropdown, so that the
        /// press's later events are swallowed until its Released event arrives.
        /// </summary>
        private bool _dropDownClosingPress;
        private GHGamepadButton _dropDownClosingButton;
        private int _dropDownClosingPressId;
        /// <summary>
        /// The line step is also the lower bound of a page step on very short viewports.
        /// </summary>
        private const double LineScrollStep = 48.0;
        /// <summary>
        /// Serves twice: it is the least accumulated stick scroll that gets applied, and the slack
        /// above the viewport top in FindTopVisibleIndex.
        /// </summary>
        private const double ViewportTolerance = 1.0;
        /// <summary>
        /// A page step is 85% of the viewport height, so consecutive pages overlap by 15%; a
        /// 600-unit viewport scrolls 510 per press.
        /// </summary>
        private const double PageScrollFraction = 0.85;
        /// <summary>
        /// The scroll speed in units per second at full deflection; smaller deflections scale it by
        /// the absolute stick value raised to RightStickScrollExponent.
        /// </summary>
        private const double RightStickScrollSpeed = 1200.0;
        private const double RightStickScrollExponent = 1.5;
        /// <summary>
        /// Fractional scroll carried from frame to frame, so slow stick speeds still add up to
        /// whole steps.
        /// </summary>
        private double _stickScrollRemainder;
        /// <summary>
        /// The layer the remainder belongs to; a different shown layer resets the remainder so
        /// leftover scroll does not carry over.
        /// </summary>
        private Layer _stickScrollLayer;

        public GHGamepadPageNavigator()
        {
            _active = _main;
        }

        /// <summary>While this returns true, button and stick input is ignored.</summary>
        public Func<bool> IsBusy { get; set; }

        public Layer Main => _main;

        /// <summary>
        /// The delegate is polled on every input and refresh to decide whether this overlay takes
        /// the input; the caller fills the returned layer with views.
        /// </summary>
        public Layer AddOverlay(Func<bool> isShown)
        {
            Layer layer = new Layer(isShown);
            _overlays.Add(layer);
            return layer;
        }

        /// <summary>
        /// The flag keeps repeated calls from subscribing the handler twice; arming and the
        /// dropdown press are reset on every call, so a press begun before attaching cannot fire.
        /// </summary>
        public void Attach()
        {
            if (!_attached)
            {
                GHGamepadService.StateChanged += GamepadService_StateChanged;
                _attached = true;
            }
            _aArmed = false;
            _xArmed = false;
            _dropDownClosingPress = false;
            RefreshVisuals();
        }

        /// <summary>
        /// Unsubscribes and disarms; registered layers and their focus are kept for a later Attach.
        /// </summary>
        public void Detach()
        {
            if (_attached)
            {
                GHGamepadService.StateChanged -= GamepadService_StateChanged;
                _attached = false;
            }
            _aArmed = false;
            _xArmed = false;
            _dropDownClosingPress = false;
        }

        /// <summary>
        /// The active layer is updated first, and a focus that exists but has been scrolled away is
        /// moved to the top visible view. Otherwise a missing focus gets its initial view, then the
        /// focus is drawn and scrolled into view. Exceptions are swallowed.
        /// </summary>
        public void RefreshVisuals()
        {
            try
            {
                Layer layer = UpdateActiveLayer();
                // FocusTopVisibleIfLost has already drawn and scrolled the new focus, so there is
                // nothing left to do.
                if (GHGamepadService.IsActive && layer.Focus.FocusIndex >= 0 && FocusTopVisibleIfLost(layer))
                    return;
                // A negative focus index means no view is focused yet.
                if (layer.Focus.FocusIndex < 0)
                    layer.FocusInitial();
                layer.Focus.RefreshVisuals();
                ScrollFocusIntoView(layer);
            }
            catch (Exception)
            {
            }
        }

        private void GamepadService_StateChanged()
        {
            RefreshVisuals();
        }

        /// <returns>Always true; the page consumes every controller event.</returns>
        public bool HandleButton(GHGamepadButtonEvent e)
        {
            if (GHApp.PushingModalPage || GHApp.IsSystemBrowserOpen)
                return true; /* A page above this one owns the controller. */
            try
            {
                // Disarming while busy keeps a press that began before the busy state from acting
                // when its ShortPressed arrives.
                if (IsBusy != null && IsBusy())
                {
                    _aArmed = false;
                    _xArmed = false;
                    return true;
                }
                // Matching both the button and the press id lets a new press of the same button
                // through while the closing press is still held.
                if (_dropDownClosingPress && e.Button == _dropDownClosingButton && e.PressId == _dropDownClosingPressId)
                {
                    /* The press that closed the dropdown must not also act on the focus underneath. */
                    if (e.Kind == GHGamepadButtonEventKind.Released)
                        _dropDownClosingPress = false;
                    return true;
                }
                // Any button closes an open dropdown first. The press is remembered only when this
                // event is not already its release, because no further events would come to end
                // it.
                if (CloseOpenPickerDropDown())
                {
                    _dropDownClosingPress = e.Kind != GHGamepadButtonEventKind.Released;
                    _dropDownClosingButton = e.Button;
                    _dropDownClosingPressId = e.PressId;
                    return true;
                }
                Layer layer = UpdateActiveLayer();
                // A revealing event only brings the focus into view and acts on nothing. A or X is
                // disarmed so the same press's ShortPressed does nothing.
                if (e.RevealsUi)
                {
                    if (e.Button == GHGamepadButton.A)
                        _aArmed = false;
                    else if (e.Button == GHGamepadButton.X)
                        _xArmed = false;
                    // A lost focus moves to the top visible view, otherwise the current or initial
                    // focus is drawn.
                    if (layer.Focus.FocusIndex >= 0 && FocusTopVisibleIfLost(layer))
                        return true;
                    EnsureFocus(layer);
                    layer.Focus.RefreshVisuals();
                    ScrollFocusIntoView(layer);
                    return true;
                }
                switch (e.Button)
                {
                    case GHGamepadButton.DPadUp:
                    case GHGamepadButton.LeftStickUp:
                        // Direction -1 is up; the D-pad and the left stick share the same path,
                        // and MoveFocus reacts only to Pressed and Repeat.
                        MoveFocus(layer, -1, true, e.Kind);
                        break;
                    case GHGamepadButton.DPadDown:
                    case GHGamepadButton.LeftStickDown:
                        MoveFocus(layer, 1, true, e.Kind);
                        break;
                    case GHGamepadButton.DPadLeft:
                    case GHGamepadButton.LeftStickLeft:
                        MoveHorizontal(layer, -1, e.Kind);
                        break;
                    case GHGamepadButton.DPadRight:
                    case GHGamepadButton.LeftStickRight:
                        MoveHorizontal(layer, 1, e.Kind);
                        break;
                    case GHGamepadButton.LB:
                    case GHGamepadButton.RB:
                        // Repeat is accepted, so holding a bumper keeps jumping sections or
                        // paging.
                        if (e.Kind == GHGamepadButtonEventKind.Pressed || e.Kind == GHGamepadButtonEventKind.Repeat)
                        {
                            // Section stops take precedence; paging happens only on layers with no
                            // stops that are marked as scrolling their content.
                            if (layer.HasSectionStops)
                                JumpSection(layer, e.Button == GHGamepadButton.LB ? -1 : 1);
                            else if (layer.ScrollsContent && layer.ScrollView != null)
                            {
                                // For example, a 600-unit viewport gives 510, and a 40-unit
                                // viewport gives 34, which is raised to 48.
                                double step = Math.Max(LineScrollStep, layer.ScrollView.Height * PageScrollFraction);
                                ScrollContentBy(layer, e.Button == GHGamepadButton.LB ? -step : step);
                            }
                        }
                        break;
                    case GHGamepadButton.LT:
                    case GHGamepadButton.RT:
                        // Only Pressed is handled, so holding a trigger does not repeat the jump.
                        if (e.Kind == GHGamepadButtonEventKind.Pressed)
                            JumpToEdge(layer, e.Button == GHGamepadButton.LT ? -1 : 1);
                        break;
                    case GHGamepadButton.A:
                        if (e.Kind == GHGamepadButtonEventKind.Pressed)
                        {
                            // EnsureFocus returns false when it only had to place the initial
                            // focus, so that press just shows the focus. With
                            // ActsOnVisibleFocusOnly, a focus found scrolled away is moved to the
                            // top visible view and the press is not armed.
                            _aArmed = EnsureFocus(layer) && (!layer.ActsOnVisibleFocusOnly || !FocusTopVisibleIfLost(layer));
                            _aPressId = e.PressId;
                            if (!_aArmed)
                            {
                                layer.Focus.RefreshVisuals();
                                ScrollFocusIntoView(layer);
                            }
                        }
                        else if (e.Kind == GHGamepadButtonEventKind.Released)
                        {
                            // A cancelled release of the armed press disarms A, so no ShortPressed
                            // of that press can act later.
                            if (e.IsCancelled && e.PressId == _aPressId)
                                _aArmed = false;
                        }
                        else if (e.Kind == GHGamepadButtonEventKind.ShortPressed && _aArmed && e.PressId == _aPressId)
                        {
                            _aArmed = false;
                            // Disarming before Activate means a second ShortPressed event with the
                            // same press id cannot activate again.
                            layer.Focus.Activate();
                        }
                        break;
                    case GHGamepadButton.X:
                        if (e.Kind == GHGamepadButtonEventKind.Pressed)
                        {
                            // The focus check is the same as for A. The view is redrawn only when
                            // the focus itself was not ready, not when the entry just lacks a
                            // secondary action.
                            bool focus_ok = EnsureFocus(layer) && (!layer.ActsOnVisibleFocusOnly || !FocusTopVisibleIfLost(layer));
                            _xArmed = focus_ok && layer.Focus.HasSecondary;
                            _xPressId = e.PressId;
                            if (!focus_ok)
                            {
                                layer.Focus.RefreshVisuals();
                                ScrollFocusIntoView(layer);
                            }
                        }
                        else if (e.Kind == GHGamepadButtonEventKind.Released)
                        {
                            if (e.IsCancelled && e.PressId == _xPressId)
                                _xArmed = false;
                        }
                        else if (e.Kind == GHGamepadButtonEventKind.ShortPressed && _xArmed && e.PressId == _xPressId)
                        {
                            _xArmed = false;
                            layer.Focus.Secondary();
                        }
                        break;
                    case GHGamepadButton.B:
                        // B first ends an active text edit, and goes back only when no entry of
                        // the layer had the keyboard focus.
                        if (e.Kind == GHGamepadButtonEventKind.Pressed && !layer.EndFocusedTextEdit() && layer.Back != null)
                            layer.Back();
                        break;

                }
            }
            catch (Exception)
            {
            }
            // Every event is reported as handled, including events that were ignored or threw.
            return true;
        }

        /// <summary>Scrolls the shown layer's content with the right stick while the gamepad is active. The scroll speed
        /// grows with the deflection following RightStickScrollSpeed and RightStickScrollExponent.</summary>
        public void UpdateSticks(GHGamepadSticks sticks, double dtSeconds)
        {
            try
            {
                // Any of these conditions clears the remainder, so scrolling restarts from zero
                // when the stick or the gamepad comes back.
                if (sticks.IsNeutral || sticks.RightY == 0f || !GHGamepadService.IsActive || GHApp.PushingModalPage || GHApp.IsSystemBrowserOpen || (IsBusy != null && IsBusy()))
                {
                    _stickScrollRemainder = 0;
                    return;
                }
                // A non-positive frame time keeps the remainder as it is and scrolls nothing.
                if (dtSeconds <= 0)
                    return;
                if (CloseOpenPickerDropDown())
                {
                    _stickScrollRemainder = 0;
                    return;
                }
                // The stick scrolls the shown layer without calling UpdateActiveLayer, so focus
                // visuals are not moved here.
                Layer layer = FindShownLayer();
                if (layer != _stickScrollLayer)
                {
                    _stickScrollLayer = layer;
                    _stickScrollRemainder = 0;
                }
                if (layer.ScrollView == null)
                    return;
                // For example, RightY 0.5 gives 1200 × 0.354 ≈ 424 units per second; at 1/60 s a
                // frame adds about 7.07, which scrolls 7 and keeps 0.07.
                double value = sticks.RightY;
                double speed = RightStickScrollSpeed * Math.Pow(Math.Abs(value), RightStickScrollExponent) * (value < 0 ? -1 : 1);
                _stickScrollRemainder += speed * dtSeconds;
                // A small deflection such as 0.1 (about 38 units per second) adds about 0.63 per
                // frame, so nothing scrolls until the sum reaches 1.
                if (Math.Abs(_stickScrollRemainder) < ViewportTolerance)
                    return;
                // Truncation toward zero keeps the fractional part with its sign for both
                // directions.
                double delta = Math.Truncate(_stickScrollRemainder);
                _stickScrollRemainder -= delta;
                ScrollContentBy(layer, delta);
            }
            catch (Exception)
            {
                // After a failure the accumulated scroll is dropped so it cannot jump on the next
                // frame.
                _stickScrollRemainder = 0;
            }
        }

        /// <summary>Closes an open dropdown of a picker registered in any layer and returns the focus to it,
        /// so the button press only closes the list.</summary>
        private bool CloseOpenPickerDropDown()
        {
            // The main layer is checked before the overlays, and the search stops at the first
            // dropdown that closes.
            if (CloseOpenPickerDropDown(_main))
                return true;
            foreach (Layer overlay in _overlays)
            {
                if (CloseOpenPickerDropDown(overlay))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Once a dropdown is closed, A and X are disarmed and the focus moves to that picker, so
        /// the following input starts from the control the list belonged to.
        /// </summary>
        private bool CloseOpenPickerDropDown(Layer layer)
        {
            foreach (Picker picker in layer.Pickers)
            {
                if (UIUtils.ClosePickerDropDown(picker))
                {
                    _aArmed = false;
                    _xArmed = false;
                    layer.Focus.SetFocus(picker);
                    layer.Focus.RefreshVisuals();
                    ScrollFocusIntoView(layer);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Moves the focus on presses and repeats; only a fresh press wraps around. A vertical move that finds
        /// nothing scrolls the content by a line on layers that scroll their content.</summary>
        private void MoveFocus(Layer layer, int dir, bool vertical, GHGamepadButtonEventKind kind)
        {
            // Only Pressed and Repeat move the focus; ShortPressed and Released of a direction are
            // ignored.
            switch (kind)
            {
                case GHGamepadButtonEventKind.Pressed:
                case GHGamepadButtonEventKind.Repeat:
                {
                    // Only a fresh press wraps from one end to the other, so a held direction
                    // stops at the edge.
                    bool allow_wrap = kind == GHGamepadButtonEventKind.Pressed;
                    // On a vertical move, a focus scrolled out of view first jumps to the top
                    // visible view, and that press moves no further.
                    if (vertical && FocusTopVisibleIfLost(layer))
                        return;
                    if (!EnsureFocus(layer))
                    {
                        layer.Focus.RefreshVisuals();
                        ScrollFocusIntoView(layer);
                        return;
                    }
                    // Vertical moves go through the layer so that grids and collection cursors get
                    // their own rules; horizontal moves step the flat focus list.
                    bool moved = vertical ? layer.MoveVertical(dir, allow_wrap) : layer.Focus.Move(dir, allow_wrap);
                    if (moved)
                        ScrollFocusIntoView(layer);
                    else if (vertical && layer.ScrollsContent)
                        ScrollContentBy(layer, dir * LineScrollStep);
                    break;
                }
                default:
                    break;
            }
        }

        private void MoveHorizontal(Layer layer, int dir, GHGamepadButtonEventKind kind)
        {
            // A focused value control takes left and right for itself; otherwise they move the
            // focus only on layers with HorizontalMoves, and do nothing elsewhere.
            if (layer.Focus.CanAdjust)
            {
                if (kind == GHGamepadButtonEventKind.Pressed || kind == GHGamepadButtonEventKind.Repeat)
                    layer.Focus.Adjust(dir);
            }
            else if (layer.HorizontalMoves)
                MoveFocus(layer, dir, false, kind);
        }

        /// <summary>
        /// A press that only placed the initial focus is not also a jump.
        /// </summary>
        private void JumpToEdge(Layer layer, int dir)
        {
            if (!EnsureFocus(layer))
            {
                layer.Focus.RefreshVisuals();
                ScrollFocusIntoView(layer);
                return;
            }
            int index = layer.FindEdgeIndex(dir);
            if (index < 0 || index == layer.Focus.FocusIndex)
                return;
            // The opposite of the jump direction is passed to SetFocus, so LT (dir -1) passes 1.
            if (layer.Focus.SetFocus(index, -dir))
                ScrollFocusIntoView(layer);
        }

        /// <summary>Jumps the focus to the next or previous section start and scrolls the section's heading to the top.</summary>
        private void JumpSection(Layer layer, int dir)
        {
            // As with the other commands, a press that only placed the initial focus does not also
            // jump.
            if (!EnsureFocus(layer))
            {
                layer.Focus.RefreshVisuals();
                ScrollFocusIntoView(layer);
                return;
            }
            View heading;
            if (!layer.JumpSection(dir, out heading))
                return;
            /* The focus is brought into view first, then the heading is scrolled to the top. */
            ScrollView scroll = layer.ScrollView;
            // The heading is scrolled to the top only when it is visible inside the layer's
            // ScrollView and the gamepad is active; otherwise only the focused view is brought
            // into view.
            if (heading != null && scroll != null && GHGamepadService.IsActive && heading.IsVisible && IsDescendantOf(heading, scroll))
            {
                GHGamepadFocusList.BringIntoView(scroll, layer.Focus.FocusedHighlight, ScrollToPosition.MakeVisible);
                GHGamepadFocusList.BringIntoView(scroll, heading, ScrollToPosition.Start);
            }
            else
                ScrollFocusIntoView(layer);
        }

        /// <summary>Moves a focus that is lost, such as one scrolled out of view, to the topmost visible view; returns true if it did.</summary>
        private static bool FocusTopVisibleIfLost(Layer layer)
        {
            // A focus that is still in view is kept. The return is true only when a visible view
            // was found and the focus actually moved.
            if (!layer.IsFocusLost())
                return false;
            int index = layer.FindTopVisibleIndex();
            if (index < 0 || !layer.Focus.SetFocus(index, 1))
                return false;
            layer.Focus.RefreshVisuals();
            ScrollFocusIntoView(layer);
            return true;
        }

        /// <summary>
        /// A false result means the focus was missing or unavailable and has just been put on its
        /// initial view; callers take that as the whole effect of the input.
        /// </summary>
        private static bool EnsureFocus(Layer layer)
        {
            if (layer.Focus.IsAvailableAt(layer.Focus.FocusIndex))
                return true;
            layer.FocusInitial();
            return false;
        }

        /// <summary>
        /// The first shown overlay wins, and the main layer is the fallback.
        /// </summary>
        private Layer FindShownLayer()
        {
            foreach (Layer layer in _overlays)
            {
                if (layer.IsShown())
                    return layer;
            }
            return _main;
        }

        /// <summary>
        /// On a switch the old layer's visuals are cleared and A and X are disarmed, so a press
        /// armed on one layer cannot act on another.
        /// </summary>
        private Layer UpdateActiveLayer()
        {
            Layer layer = FindShownLayer();
            if (layer != _active)
            {
                _active.Focus.ClearVisuals();
                _active = layer;
                _aArmed = false;
                _xArmed = false;
                /* An overlay starts on its initial control; the main layer keeps whatever it had. */
                if (layer != _main)
                    layer.FocusInitial();
                layer.Focus.RefreshVisuals();
                ScrollFocusIntoView(layer);
            }
            return layer;
        }

        /// <summary>
        /// Scrolling happens only while the gamepad is active and the focused view is visible
        /// inside this layer's ScrollView; it scrolls the highlight, which may be a larger view
        /// than the control.
        /// </summary>
        private static void ScrollFocusIntoView(Layer layer)
        {
            ScrollView scroll = layer.ScrollView;
            if (scroll == null || !GHGamepadService.IsActive)
                return;
            View focused = layer.Focus.FocusedView;
            if (focused == null || !focused.IsVisible || !IsDescendantOf(focused, scroll))
                return;
            GHGamepadFocusList.BringIntoView(scroll, layer.Focus.FocusedHighlight, ScrollToPosition.MakeVisible);
        }

        /// <summary>
        /// The target is clamped to the scrollable range. For example, with content 2000 tall, a
        /// viewport 600 tall and ScrollY 1300, a step of 510 gives 1810, which is clamped to 1400.
        /// </summary>
        private static void ScrollContentBy(Layer layer, double delta)
        {
            ScrollView scroll = layer.ScrollView;
            if (scroll == null)
                return;
            try
            {
                // Content shorter than the viewport gives a range of zero, so it never scrolls.
                double max_scroll_y = Math.Max(0, scroll.ContentSize.Height - scroll.Height);
                double target = GHGamepadMath.Clamp(scroll.ScrollY + delta, 0, max_scroll_y);
                // When the target equals the current offset there is no scroll request; the scroll
                // is started without animation and not awaited.
                if (target != scroll.ScrollY)
                    scroll.ScrollToAsync(scroll.ScrollX, target, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The walk starts at the parent, so an element is not its own descendant, and a null
        /// element returns false.
        /// </summary>
        private static bool IsDescendantOf(Element element, Element ancestor)
        {
            for (Element parent = element == null ? null : element.Parent; parent != null; parent = parent.Parent)
            {
                if (object.ReferenceEquals(parent, ancestor))
                    return true;
            }
            return false;
        }

        /// <summary>True if the view is on a page and it and its ancestors up to the page are visible, enabled and not transparent.</summary>
        public static bool IsViewAvailable(View view)
        {
            // The walk stops at the first Page. An element with no Page above it ends at null and
            // counts as unavailable, as does a hidden, disabled or fully transparent element on
            // the way.
            Element element = view;
            while (element != null && !(element is Page))
            {
                VisualElement ve = element as VisualElement;
                if (ve != null && (!ve.IsVisible || !ve.IsEnabled || ve.Opacity <= 0))
                    return false;
                element = element.Parent;
            }
            return element != null;
        }

        /// <summary>
        /// Returns the nearest ScrollView above the view, not counting the view itself.
        /// </summary>
        public static ScrollView FindScrollViewAncestor(Element view)
        {
            for (Element e = view == null ? null : view.Parent; e != null; e = e.Parent)
            {
                ScrollView sv = e as ScrollView;
                if (sv != null)
                    return sv;
            }
            return null;
        }

        /// <summary>
        /// Depth-first in visual-child order, so views are registered in the order they appear in
        /// the tree. A match is not searched further, so matching views nested inside a match are
        /// skipped.
        /// </summary>
        private static void CollectViews<T>(Element element, List<T> result) where T : View
        {
            if (element == null)
                return;
            T itself = element as T;
            if (itself != null)
            {
                result.Add(itself);
                return;
            }
            Microsoft.Maui.IVisualTreeElement visual = element as Microsoft.Maui.IVisualTreeElement;
            if (visual == null)
                return;
            foreach (Microsoft.Maui.IVisualTreeElement child in visual.GetVisualChildren())
                CollectViews(child as Element, result);
        }

        /// <summary>
        /// One focus context. The focus list, _views and _highlights are filled together by Add, so
        /// one index refers to the same control in all three. Section stops, pickers and text
        /// entries are extra indexes over these views.
        /// </summary>
        public sealed class Layer
        {
            private readonly Func<bool> _isShown;
            private readonly GHGamepadFocusList _focus = new GHGamepadFocusList();
            /// <summary>
            /// Parallel to the focus list: _views holds the registered controls, and _highlights
            /// holds the view measured for visibility, which is the control itself when no
            /// highlight was given.
            /// </summary>
            private readonly List<View> _views = new List<View>();
            private readonly List<View> _highlights = new List<View>();
            /// <summary>
            /// Candidates for the starting focus, tried in order by FocusInitial; Clear leaves them
            /// in place.
            /// </summary>
            private readonly List<View> _initialViews = new List<View>();
            private readonly List<Entry> _textEntries = new List<Entry>();
            private readonly List<Picker> _pickers = new List<Picker>();
            /// <summary>
            /// The index of the first view of a section, and an optional heading to scroll to the
            /// top when jumping to it.
            /// </summary>
            private sealed class SectionStop
            {
                public int Index;
                public View Heading;
            }

            private readonly List<SectionStop> _stops = new List<SectionStop>();
            /// <summary>
            /// A stop is recorded as pending and attached to the next view added, so it is placed
            /// before that view.
            /// </summary>
            private bool _pendingStop;
            private View _pendingStopHeading;

            internal Layer(Func<bool> isShown)
            {
                _isShown = isShown;
            }

            public GHGamepadFocusList Focus => _focus;
            public Func<bool> Back { get; set; }
            /// <summary>The content's ScrollView; focus changes scroll the new view into view. Null if the layer does not scroll.</summary>
            public ScrollView ScrollView { get; set; }
            /// <summary>Left and right move the focus when the focused control has no value to adjust.</summary>
            public bool HorizontalMoves { get; set; }
            /// <summary>A and X act on the focus only while it is visible; a lost focus first moves to the top visible view.</summary>
            public bool ActsOnVisibleFocusOnly { get; set; }
            /// <summary>LB and RB scroll the content by a page when the layer has no section stops, and vertical moves
            /// that find no view scroll it by a line.</summary>
            public bool ScrollsContent { get; set; }
            /// <summary>The first GridCount views form a grid of GridColumns columns for vertical moves; the views after
            /// them form a one-column list below the grid.</summary>
            public int GridCount { get; set; }
            public Func<int> GridColumns { get; set; }

            public int Count => _views.Count;

            /// <summary>The layer's pickers, whose open dropdowns are closed before any other input is handled.</summary>
            internal List<Picker> Pickers => _pickers;

            /// <summary>Without an availability delegate, the view counts as available while IsViewAvailable holds.</summary>
            public void Add(View view, Action activate, Func<bool> isAvailable)
            {
                Add(view, activate, isAvailable, null);
            }

            /// <summary>The highlight view, if given, shows the focus in place of the view.</summary>
            public void Add(View view, Action activate, Func<bool> isAvailable, View highlight)
            {
                Add(view, activate, isAvailable, highlight, null);
            }

            /// <summary>
            /// A null view is ignored and leaves any pending stop in place. When no availability
            /// delegate is given, availability is checked through the view's ancestors on each
            /// query.
            /// </summary>
            public void Add(View view, Action activate, Func<bool> isAvailable, View highlight, GHGamepadFocusList.EntryOptions options)
            {
                if (view == null)
                    return;
                if (isAvailable == null)
                    isAvailable = delegate () { return IsViewAvailable(view); };
                _views.Add(view);
                _highlights.Add(highlight == null ? view : highlight);
                _focus.Add(view, activate, isAvailable, highlight, options);
                // The pending stop takes the index of the view just added; for example, a stop set
                // after three views gets index 3.
                if (_pendingStop)
                {
                    _stops.Add(new SectionStop() { Index = _views.Count - 1, Heading = _pendingStopHeading });
                    _pendingStop = false;
                    _pendingStopHeading = null;
                }
            }

            /// <summary>A toggles the switch; X runs the optional secondary action.</summary>
            public void AddSwitch(Switch toggle, View highlight, Action secondary = null)
            {
                // A flips the switch. The options are null when there is no secondary action.
                if (toggle != null)
                    Add(toggle, delegate() { toggle.IsToggled = !toggle.IsToggled; }, null, highlight, SecondaryOptions(secondary));
            }

            public void AddCheckBox(CheckBox checkBox, View highlight, Action secondary = null)
            {
                if (checkBox != null)
                    Add(checkBox, delegate() { checkBox.IsChecked = !checkBox.IsChecked; }, null, highlight, SecondaryOptions(secondary));
            }

            /// <summary>Left and right step the selection; A runs the optional activate delegate or else selects the next item, wrapping to the first.</summary>
            public void AddPicker(Picker picker, View highlight, Action secondary = null, Func<bool> activate = null)
            {
                // The picker is also kept in Pickers, so its open dropdown is closed before any
                // other input.
                if (picker == null)
                    return;
                _pickers.Add(picker);
                GHGamepadFocusList.EntryOptions options = new GHGamepadFocusList.EntryOptions();
                options.Secondary = secondary;
                // Left and right clamp instead of wrapping. With 3 items, stepping right from
                // index 2 stays at 2, and stepping left from no selection (-1) gives -2, which is
                // raised to 0.
                options.Adjust = delegate(int dir)
                {
                    int count = picker.Items.Count;
                    if (count == 0)
                        return;
                    int new_index = Math.Max(0, Math.Min(count - 1, picker.SelectedIndex + dir));
                    if (new_index != picker.SelectedIndex)
                        picker.SelectedIndex = new_index;
                };
                // A custom activate delegate that returns true replaces the default. Otherwise A
                // steps forward and wraps; with 3 items, index 2 goes to 3, which is out of range,
                // so it becomes 0.
                Add(picker, delegate()
                {
                    if (activate != null && activate())
                        return;
                    int count = picker.Items.Count;
                    if (count == 0)
                        return;
                    int next_index = picker.SelectedIndex + 1;
                    picker.SelectedIndex = next_index >= 0 && next_index < count ? next_index : 0;
                }, null, highlight, options);
            }

            /// <summary>A value control with no A action; left and right change it by stepFraction of its range.</summary>
            public void AddSlider(Slider slider, View highlight, double stepFraction, Action secondary = null)
            {
                // The step is a fraction of the full range; with range 0 to 100 and stepFraction
                // 0.05, each step is 5, and stepping right from 98 gives 103, which is clamped to
                // 100.
                if (slider == null)
                    return;
                GHGamepadFocusList.EntryOptions options = new GHGamepadFocusList.EntryOptions();
                options.Secondary = secondary;
                options.Adjust = delegate(int dir)
                {
                    double minimum = slider.Minimum;
                    double maximum = slider.Maximum;
                    // A range that is empty or inverted is left unchanged.
                    if (maximum <= minimum)
                        return;
                    double new_value = GHGamepadMath.Clamp(slider.Value + dir * stepFraction * (maximum - minimum), minimum, maximum);
                    if (new_value != slider.Value)
                        slider.Value = new_value;
                };
                // A null activate is passed, because a slider takes no A action.
                Add(slider, null, null, highlight, options);
            }

            /// <summary>A focuses the entry and opens the screen keyboard in the given mode; leaving the entry ends the edit.</summary>
            public void AddEntry(Entry entry, View highlight, GHScreenKeyboardMode mode, Action secondary = null)
            {
                if (entry == null)
                    return;
                GHGamepadFocusList.EntryOptions options = new GHGamepadFocusList.EntryOptions();
                options.Secondary = secondary;
                // Leaving the entry by moving the focus ends its edit, so the keyboard does not
                // stay open for a control that is no longer focused.
                options.Leave = delegate() { EndTextEdit(entry); };
                /* Completion or focus loss marks the screen keyboard closed. */
                entry.Completed -= TextEntry_Completed;
                entry.Completed += TextEntry_Completed;
                entry.Unfocused -= TextEntry_Unfocused;
                entry.Unfocused += TextEntry_Unfocused;
                if (!_textEntries.Contains(entry))
                    _textEntries.Add(entry);
                Add(entry, delegate() { entry.Focus(); GHScreenKeyboard.Show(entry, mode); }, null, highlight, options);
            }

            /// <summary>A list whose items are selected one by one with vertical moves; A activates the selected item.</summary>
            public void AddCollectionView(CollectionView list, Func<System.Collections.IList> items, Action<object> activate)
            {
                // The cursor drives selection inside the list: Enter picks the starting item, and
                // vertical moves step through items until they run past an end.
                if (list == null || items == null)
                    return;
                CollectionCursor cursor = new CollectionCursor(list, items);
                GHGamepadFocusList.EntryOptions options = new GHGamepadFocusList.EntryOptions();
                options.Enter = cursor.Enter;
                options.MoveWithin = cursor.Move;
                // The list gets an Adjust delegate that does nothing, so left and right change
                // nothing while it is focused.
                options.Adjust = delegate(int d) { };
                options.NoHighlight = true;
                // A runs the caller's delegate on the selected item only when one is selected and
                // still in the item list. The list counts as available only while visible and
                // non-empty.
                Add(list, delegate() { object item = cursor.Current; if (item != null && activate != null) activate(item); },
                    delegate() { return IsViewAvailable(list) && cursor.ItemCount > 0; }, null, options);
            }

            /// <summary>
            /// Only CustomImageButton views are registered, in tree order, each activated through
            /// PerformClick.
            /// </summary>
            public void AddButtons(Element root)
            {
                List<CustomImageButton> buttons = new List<CustomImageButton>();
                CollectViews(root, buttons);
                foreach (CustomImageButton button in buttons)
                    AddButton(button);
            }

            /// <summary>
            /// Same as AddButtons for RowImageButton views.
            /// </summary>
            public void AddRowButtons(Element root)
            {
                List<RowImageButton> buttons = new List<RowImageButton>();
                CollectViews(root, buttons);
                foreach (RowImageButton button in buttons)
                    AddRowButton(button);
            }

            public void AddButton(CustomImageButton button)
            {
                if (button != null)
                    Add(button, button.PerformClick, null);
            }

            public void AddRowButton(RowImageButton button)
            {
                if (button != null)
                    Add(button, button.PerformClick, null);
            }

            public void AddSectionStop()
            {
                AddSectionStop(null);
            }

            /// <summary>
            /// Calling this twice before adding a view keeps only the second heading.
            /// </summary>
            public void AddSectionStop(View heading)
            {
                _pendingStop = true;
                _pendingStopHeading = heading;
            }

            public bool HasSectionStops => _stops.Count > 0;

            /// <summary>Removes all registered views, text entries, pickers and section stops.</summary>
            public void Clear()
            {
                // The entries' event handlers are removed before the list is dropped, so a cleared
                // layer no longer reacts to their events.
                _focus.Clear();
                _views.Clear();
                _highlights.Clear();
                foreach (Entry entry in _textEntries)
                {
                    entry.Completed -= TextEntry_Completed;
                    entry.Unfocused -= TextEntry_Unfocused;
                }
                _textEntries.Clear();
                _pickers.Clear();
                _stops.Clear();
                _pendingStop = false;
                _pendingStopHeading = null;
            }

            /// <summary>Ends the edit of a focused text entry, which B does before going back.</summary>
            /// <returns>False if no text entry in the layer has the keyboard focus.</returns>
            internal bool EndFocusedTextEdit()
            {
                // The first focused entry found has its edit ended; B then counts as consumed and
                // does not go back.
                foreach (Entry entry in _textEntries)
                {
                    if (entry.IsFocused)
                    {
                        EndTextEdit(entry);
                        return true;
                    }
                }
                return false;
            }

            /// <summary>Hides the keyboard and releases the entry's input focus without losing the text.</summary>
            private static void EndTextEdit(Entry entry)
            {
                // An entry that does not have the keyboard focus is left alone, so the keyboard is
                // not hidden for another control.
                if (!entry.IsFocused)
                    return;
                GHScreenKeyboard.Hide();
                entry.Unfocus();
            }

            /// <summary>The entry completed; the screen keyboard is marked closed.</summary>
            private static void TextEntry_Completed(object sender, System.EventArgs e)
            {
                GHScreenKeyboard.MarkClosed();
            }

            /// <summary>The entry lost the input focus; the screen keyboard is marked closed.</summary>
            private static void TextEntry_Unfocused(object sender, FocusEventArgs e)
            {
                GHScreenKeyboard.MarkClosed();
            }

            private static GHGamepadFocusList.EntryOptions SecondaryOptions(Action secondary)
            {
                // Null options mean no secondary action.
                if (secondary == null)
                    return null;
                GHGamepadFocusList.EntryOptions options = new GHGamepadFocusList.EntryOptions();
                options.Secondary = secondary;
                return options;
            }

            /// <summary>Moves the focus to the next or previous section start and reports its heading for scrolling; false if no other stops exist.</summary>
            internal bool JumpSection(int dir, out View heading)
            {
                // With stops at 3 and 7 and the focus at 5, current is 0. Forward jumps to the
                // first available view from 7. Backward returns to 3, or, when the focus is
                // already at 3, to the first available view before it, with no heading.
                heading = null;
                int stop_count = _stops.Count;
                if (stop_count == 0)
                    return false;
                int focus = _focus.FocusIndex;
                int current = -1;
                for (int i = 0; i < stop_count; i++)
                {
                    // Stops are in ascending index order, so the scan ends at the first stop after
                    // the focus.
                    if (_stops[i].Index > focus)
                        break;
                    current = i;
                }
                if (dir > 0)
                {
                    for (int i = current + 1; i < stop_count; i++)
                    {
                        int index = FirstAvailableInSection(i);
                        if (index >= 0)
                        {
                            heading = _stops[i].Heading;
                            return _focus.SetFocus(index, 1);
                        }
                    }
                    // From the last section there is no forward wrap.
                    return false;
                }
                // A first stop after index 0 leaves views before it, and they form section -1; a
                // stop at index 0 leaves nothing before it.
                int first_section = _stops[0].Index > 0 ? -1 : 0;
                if (current >= first_section)
                {
                    int index = FirstAvailableInSection(current);
                    // Going backward first returns to the start of the current section, unless the
                    // focus is already at or before that start.
                    if (index >= 0 && index < focus)
                    {
                        heading = current >= 0 ? _stops[current].Heading : null;
                        return _focus.SetFocus(index, -1);
                    }
                }
                for (int i = current - 1; i >= first_section; i--)
                {
                    int index = FirstAvailableInSection(i);
                    if (index >= 0)
                    {
                        heading = i >= 0 ? _stops[i].Heading : null;
                        return _focus.SetFocus(index, -1);
                    }
                }
                return false;
            }

            /// <summary>The first focusable view of a section, where section -1 is the beginning before the first stop.</summary>
            private int FirstAvailableInSection(int section)
            {
                // A section ends where the next stop starts, and the last section ends at the end
                // of the views.
                int begin = section < 0 ? 0 : _stops[section].Index;
                int end = section + 1 < _stops.Count ? _stops[section + 1].Index : _views.Count;
                for (int i = begin; i < end; i++)
                {
                    if (_focus.IsAvailableAt(i))
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// Passing no views or null leaves the list empty, so FocusInitial falls back to the
            /// first entry.
            /// </summary>
            public void SetInitialFocus(params View[] views)
            {
                _initialViews.Clear();
                if (views != null)
                    _initialViews.AddRange(views);
            }

            /// <summary>
            /// The first initial view that is registered and available wins; otherwise SetFocus(0)
            /// is called.
            /// </summary>
            public bool FocusInitial()
            {
                foreach (View view in _initialViews)
                {
                    int index = _views.IndexOf(view);
                    if (index >= 0 && _focus.IsAvailableAt(index))
                        return _focus.SetFocus(index);
                }
                return _focus.SetFocus(0);
            }

            /// <returns>The first available view in direction order (dir = -1: from the top), or -1 if none.
            /// Views outside the layer's ScrollView count only as a last resort.</returns>
            public int FindEdgeIndex(int dir)
            {
                // dir -1 scans from the top and dir 1 from the bottom. Available views inside the
                // ScrollView take precedence; a view outside it is returned only if nothing inside
                // is available.
                int count = _views.Count;
                int hidden_fallback = -1;
                for (int i = 0; i < count; i++)
                {
                    int index = dir < 0 ? i : count - 1 - i;
                    if (!_focus.IsAvailableAt(index))
                        continue;
                    if (ScrollView == null || IsDescendantOf(_views[index], ScrollView))
                        return index;
                    if (hidden_fallback < 0)
                        hidden_fallback = index;
                }
                return hidden_fallback;
            }

            /// <summary>True when the focused view is unavailable or its highlight lies wholly outside the scroll viewport.</summary>
            internal bool IsFocusLost()
            {
                // An unavailable focus, including no focus at all, counts as lost.
                int index = _focus.FocusIndex;
                if (!_focus.IsAvailableAt(index))
                    return true;
                double top;
                double bottom;
                double content_y;
                double content_height;
                // When the viewport or the highlight cannot be measured, the focus is kept rather
                // than reported lost.
                if (!TryGetViewport(out top, out bottom) || !TryGetContentBounds(index, out content_y, out content_height))
                    return false;
                // A highlight at y 100 and 50 tall, with the viewport starting at 200, ends at 150
                // ≤ 200, so it is lost; touching an edge counts as outside.
                return content_y + content_height <= top || content_y >= bottom;
            }

            /// <summary>The available control whose highlight is nearest the viewport's top edge at or below it, or failing
            /// that the first one still partly visible; -1 if the viewport cannot be measured or nothing in the
            /// layer is visible.</summary>
            internal int FindTopVisibleIndex()
            {
                // With no measurable viewport, -1 is returned, so callers keep the current focus.
                double top;
                double bottom;
                if (!TryGetViewport(out top, out bottom))
                    return -1;
                int best = -1;
                double best_y = 0;
                int partial = -1;
                for (int i = 0; i < _views.Count; i++)
                {
                    double content_y;
                    double content_height;
                    if (!_focus.IsAvailableAt(i) || !TryGetContentBounds(i, out content_y, out content_height))
                        continue;
                    // A highlight whose top lies at most 1 unit above the viewport top still
                    // counts as starting inside; among these the smallest y wins.
                    if (content_y >= top - ViewportTolerance && content_y < bottom)
                    {
                        if (best < 0 || content_y < best_y)
                        {
                            best = i;
                            best_y = content_y;
                        }
                    }
                    else if (partial < 0 && content_y < bottom && content_y + content_height > top)
                        partial = i;
                }
                return best >= 0 ? best : partial;
            }

            /// <summary>
            /// A viewport with no height, such as one not laid out yet, cannot be measured.
            /// </summary>
            private bool TryGetViewport(out double top, out double bottom)
            {
                top = 0;
                bottom = 0;
                ScrollView scroll = ScrollView;
                if (scroll == null || scroll.Height <= 0)
                    return false;
                top = scroll.ScrollY;
                bottom = top + scroll.Height;
                return true;
            }

            /// <summary>The position of a highlight in the content, summed up over its parents to the layer's ScrollView;
            /// false if the highlight has no height or is not inside the ScrollView.</summary>
            private bool TryGetContentBounds(int index, out double y, out double height)
            {
                // Y values are added up from the highlight to just below the ScrollView, which
                // gives a content coordinate comparable to ScrollY. If the walk ends at null
                // without meeting the ScrollView, the result is false.
                y = 0;
                height = 0;
                ScrollView scroll = ScrollView;
                if (scroll == null || index < 0 || index >= _highlights.Count)
                    return false;
                View highlight = _highlights[index];
                height = highlight.Height;
                if (height <= 0)
                    return false;
                Element child = highlight;
                while (child != null && !ReferenceEquals(child, scroll))
                {
                    VisualElement ve = child as VisualElement;
                    if (ve != null)
                        y += ve.Y;
                    child = child.Parent;
                }
                return child != null;
            }

            /// <summary>
            /// A layer without a delegate, which is the main layer, is always shown; a delegate
            /// that throws counts as hidden.
            /// </summary>
            internal bool IsShown()
            {
                if (_isShown == null)
                    return true;
                try
                {
                    return _isShown();
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// A failing column delegate falls back to one column, which turns the grid into a
            /// plain list.
            /// </summary>
            internal bool MoveVertical(int dir, bool allowWrap)
            {
                int columns = 1;
                if (GridColumns != null)
                {
                    try
                    {
                        columns = GridColumns();
                    }
                    catch (Exception)
                    {
                    }
                }
                // A focused entry that moves within itself, such as a collection list, takes the
                // move first.
                if (_focus.MoveWithin(dir))
                    return true;
                int count = _views.Count;
                int grid_count = Math.Min(GridCount, count);
                int index = _focus.FocusIndex;
                // Outside the grid, or with at most one column, the move steps the flat list.
                if (columns <= 1 || index < 0 || index >= grid_count)
                    return _focus.Move(dir, allowWrap);
                /* Within the grid, moves keep the column; leaving the grid goes to the views below it, and wrapping
                   without views below stays in the same column. */
                int row = index / columns;
                // For example, 10 grid views in 4 columns give rows 0 to 2. Moving down from 5
                // goes to 9, and from 6 gives 10, which is clamped to 9.
                int last_row = (grid_count - 1) / columns;
                if (dir < 0)
                {
                    if (row > 0)
                        return _focus.SetFocus(index - columns, dir);
                    if (!allowWrap)
                        return false;
                    // Wrapping up from the top row goes to the last view below the grid when there
                    // is one; otherwise it stays in the same column, for example index 1 wraps to
                    // 9.
                    if (count > grid_count)
                        return _focus.SetFocus(count - 1, dir);
                    int last_row_wrap = last_row * columns + index % columns;
                    return _focus.SetFocus(Math.Min(last_row_wrap, grid_count - 1), dir);
                }
                if (row < last_row)
                    return _focus.SetFocus(Math.Min(index + columns, grid_count - 1), dir);
                // Moving down from the last row enters the first view below the grid, and this
                // move does not need wrapping.
                if (count > grid_count)
                    return _focus.SetFocus(grid_count, dir);
                if (!allowWrap)
                    return false;
                // With no views below, wrapping down returns to the same column in the top row.
                return _focus.SetFocus(index % columns, dir);
            }
        }

        /// <summary>
        /// Connects the focus list to a CollectionView's selection; the item list is fetched again
        /// on each call, so it reflects the current source.
        /// </summary>
        private sealed class CollectionCursor
        {
            private readonly CollectionView _list;
            private readonly Func<System.Collections.IList> _items;

            public CollectionCursor(CollectionView list, Func<System.Collections.IList> items)
            {
                _list = list;
                _items = items;
            }

            /// <summary>
            /// A delegate that throws is treated as having no items.
            /// </summary>
            private System.Collections.IList Items
            {
                get
                {
                    try
                    {
                        return _items();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }

            public int ItemCount
            {
                get
                {
                    System.Collections.IList items = Items;
                    return items == null ? 0 : items.Count;
                }
            }

            /// <summary>The selected item, or null if nothing is selected or the selected item is no longer in the list.</summary>
            public object Current
            {
                // A selection no longer in the list counts as none, so Enter and Move restart from
                // an end.
                get
                {
                    object selected = _list.SelectedItem;
                    if (selected == null)
                        return null;
                    System.Collections.IList items = Items;
                    if (items == null || !items.Contains(selected))
                        return null;
                    return selected;
                }
            }

            /// <summary>
            /// Called when the focus enters the list. It keeps a valid selection, or otherwise
            /// selects the last item when entering upward and the first when entering downward.
            /// </summary>
            public void Enter(int dir)
            {
                if (!GHGamepadService.IsActive)
                    return;
                System.Collections.IList items = Items;
                if (items == null || items.Count == 0)
                    return;
                object selected = Current;
                int index = selected == null ? -1 : items.IndexOf(selected);
                if (index < 0)
                    index = dir < 0 ? items.Count - 1 : 0;
                Select(items, index);
            }

            /// <summary>
            /// Returns false past either end, so MoveVertical falls through and the focus leaves
            /// the list. With no selection, a move selects an end item.
            /// </summary>
            public bool Move(int dir)
            {
                System.Collections.IList items = Items;
                if (items == null || items.Count == 0)
                    return false;
                object selected = Current;
                int index = selected == null ? -1 : items.IndexOf(selected);
                int new_index = index < 0 ? (dir < 0 ? items.Count - 1 : 0) : index + dir;
                if (new_index < 0 || new_index >= items.Count)
                    return false;
                Select(items, new_index);
                return true;
            }

            /// <summary>
            /// Skipping an equal assignment leaves the selection unchanged; the index is scrolled
            /// into view without animation, -1 being the group index, and scroll errors are
            /// ignored.
            /// </summary>
            private void Select(System.Collections.IList items, int index)
            {
                object item = items[index];
                if (!Equals(_list.SelectedItem, item))
                    _list.SelectedItem = item;
                try
                {
                    _list.ScrollTo(index, -1, ScrollToPosition.MakeVisible, false);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
