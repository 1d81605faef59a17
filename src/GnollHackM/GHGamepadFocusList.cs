using GnollHackX;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;

namespace GnollHackM
{
    /// <summary>
    /// An ordered collection of controls with at most one focused, and the gamepad
    /// navigation around it. The page forwards the gamepad's events to it.
    /// </summary>
    public sealed class GHGamepadFocusList
    {
        private sealed class Entry
        {
            public View View;
            public Action Activate;
            public Func<bool> IsAvailable;
            public EntryOptions Options;
            // the view whose background carries the focus, when it isn't `View` itself
            public View Highlight;
            public bool HighlightApplied;
            public bool OriginalBackgroundSet;
            public object OriginalBackground;
        }

        /// <summary>
        /// Per-entry behavior: Left/Right adjust instead of navigating, Secondary is the
        /// gamepad's "other action" button, Enter/Leave run as the focus moves onto/off
        /// the entry, MoveWithin handles a move inside the entry, and NoHighlight leaves
        /// the entry without a visible highlight.
        /// </summary>
        public sealed class EntryOptions
        {
            public Action<int> Adjust;
            public Action Secondary;
            public Action Leave;
            public Action<int> Enter;
            public Func<int, bool> MoveWithin;
            public bool NoHighlight;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private int _index = -1;
        // The focused entry's view when the list was last cleared. A later Add of the
        // same view restores the focus to it.
        private View _restoreView;

        /// <summary>
        /// Optional: the scroll view in which the focused control is scrolled into view
        /// on every focus change.
        /// </summary>
        public ScrollView ScrollView { get; set; }

        /// <summary>
        /// Platform override for the scroll-into-view. Returns true when it brought the
        /// view into view itself; false falls back to the normal ScrollToAsync.
        /// </summary>
        public static Func<View, bool> PlatformBringIntoView;

        /// <summary>
        /// Scroll the view into view: the platform-override hook first, then the scroll
        /// view's own ScrollToAsync.
        /// </summary>
        public static void BringIntoView(ScrollView scrollView, View view, ScrollToPosition position)
        {
            if (scrollView == null || view == null)
                return;
            try
            {
                // A platform hook returning true has done the scroll itself; otherwise the
                // portable scroll runs.
                if (PlatformBringIntoView != null && PlatformBringIntoView(view))
                    return;
                // The scroll task is not awaited; the scroll is unanimated so it keeps up with
                // fast repeated moves.
                scrollView.ScrollToAsync(view, position, false);
            }
            catch (Exception)
            {
                // disposed / detached
            }
        }

        /// <summary>
        /// Called whenever the shown focus changes — with the newly focused view, or null
        /// when the focus is not shown.
        /// </summary>
        public Action<View> ShownFocusChanged { get; set; }

        public int Count { get { return _entries.Count; } }
        public int FocusIndex { get { return _index; } }
        public View FocusedView { get { return (_index >= 0 && _index < _entries.Count) ? _entries[_index].View : null; } }

        /// <summary>The element that carries the focus highlight (== FocusedView unless a highlight view was given).</summary>
        public View FocusedHighlight
        {
            get
            {
                if (_index < 0 || _index >= _entries.Count)
                    return null;
                Entry e = _entries[_index];
                return e.Highlight ?? e.View;
            }
        }

        public void Add(View view, Action activate, Func<bool> isAvailable)
        {
            Add(view, activate, isAvailable, null);
        }

        public void Add(View view, Action activate, Func<bool> isAvailable, View highlight)
        {
            Add(view, activate, isAvailable, highlight, null);
        }

        /// <summary>
        /// Add a focusable control. activate runs for the controller's activate button;
        /// isAvailable lets the focus skip controls that are not offered. The highlight
        /// view (default: the control itself) is where the focus background goes — its
        /// background is saved on focus and restored on blur.
        /// </summary>
        public void Add(View view, Action activate, Func<bool> isAvailable, View highlight,
            EntryOptions options)
        {
            if (view == null)
                return;
            Entry entry = new Entry { View = view, Activate = activate, IsAvailable = isAvailable,
                Options = options, Highlight = highlight ?? view };
            _entries.Add(entry);

            // restore the focus to a re-added version of the remembered control
            if (_restoreView != null && view == _restoreView)
            {
                _restoreView = null;
                _index = _entries.Count - 1;
                // The highlight shows only while the gamepad is active; this bypasses ChangeFocus,
                // so no Enter action runs on a restore.
                ApplyFocused(entry, GHGamepadService.IsActive);
            }
        }

        /// <summary>
        /// Remove all controls, remembering which control was focused so that an entry
        /// with this same view re-added later gets the focus back.
        /// </summary>
        public void Clear()
        {
            // Read before the entries go so the focused view can be remembered; the visuals are
            // cleared first, while the entries still exist, so no highlight is left on removed
            // controls.
            View prev = FocusedView;
            ClearVisuals();
            _entries.Clear();
            _index = -1;
            _restoreView = prev;
        }

        public bool IsAvailableAt(int index)
        {
            if (index < 0 || index >= _entries.Count)
                return false;
            Entry entry = _entries[index];
            // Availability callbacks that throw are treated as unavailable, so navigation skips
            // the entry rather than failing.
            try
            {
                return entry.IsAvailable == null || entry.IsAvailable();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Focus the first available entry at or after index (cycling). dir is passed to the entry's Enter action.</summary>
        public bool SetFocus(int index) { return SetFocus(index, 0); }

        public bool SetFocus(int index, int dir)
        {
            int count = _entries.Count;
            if (count == 0)
                return false;
            // An out-of-range index, including -1, starts the search at the first entry.
            if (index < 0 || index >= count)
                index = 0;
            for (int i = 0; i < count; i++)
            {
                // Cycles from index through the end and back round, so every entry is tried once.
                int idx = (index + i) % count;
                if (IsAvailableAt(idx))
                {
                    ChangeFocus(idx, dir);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Focus the entry that belongs to the given view (no-op if it is not an entry).</summary>
        public bool SetFocus(View view)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].View == view)
                    return SetFocus(i);
            }
            return false;
        }

        /// <summary>
        /// Focus across all controls in list order, skipping unavailable ones. allowWrap
        /// wraps at the ends; when off the focus stops at the end controls.
        /// When nothing is focused yet, dir decides where it starts (1 = top; -1 = bottom).
        /// </summary>
        public bool Move(int dir, bool allowWrap)
        {
            int count = _entries.Count;
            if (count == 0 || dir == 0)
                return false;
            // Only the sign of dir counts; larger values still move a single step.
            dir = dir > 0 ? 1 : -1;

            // nothing focusable yet: start at the far end in the direction of travel
            if (_index < 0 || _index >= count || !IsAvailableAt(_index))
            {
                // A stale but in-range index that is now unavailable is searched from where it
                // was, so the focus stays near its old place; only a missing index starts at the
                // top or bottom.
                int start = (_index >= 0 && _index < count) ? _index : (dir > 0 ? 0 : count - 1);
                for (int i = 0; i < count; i++)
                {
                    // Double modulo keeps the index in range when walking backwards: start 0, dir
                    // -1, i 1 gives ((-1 % 4) + 4) % 4 = 3 for four entries.
                    int idx = (((start + dir * i) % count) + count) % count;
                    if (IsAvailableAt(idx))
                    {
                        ChangeFocus(idx, dir);
                        return true;
                    }
                }
                return false;
            }

            // At most count - 1 steps, so the search never lands back on the current entry; when
            // no other entry is available the focus stays put and false is returned.
            for (int step = 1; step < count; step++)
            {
                int idx = _index + dir * step;
                if (idx < 0 || idx >= count)
                {
                    if (!allowWrap)
                        return false;
                    // Wrap by true modulo so a negative index maps to the far end: with count 5,
                    // idx -1 becomes ((-1 % 5) + 5) % 5 = 4, and idx 5 becomes 0.
                    idx = ((idx % count) + count) % count;
                }
                if (IsAvailableAt(idx))
                {
                    ChangeFocus(idx, dir);
                    return true;
                }
            }
            return false;
        }

        private void ChangeFocus(int index, int dir)
        {
            // Any explicit focus change cancels a pending restore, so a later re-add of the
            // remembered view does not pull the focus back.
            _restoreView = null;
            int old = _index;
            _index = index;
            // Leave and Enter run only on a real move; re-focusing the same index just refreshes
            // the visuals.
            if (old != index)
            {
                // Leave/Enter run as the focus moves
                EntryOptions oldOpts = (old >= 0 && old < _entries.Count)
                    ? _entries[old].Options : null;
                if (oldOpts != null && oldOpts.Leave != null)
                {
                    // A throwing Leave or Enter must not stop the focus change or the visual
                    // refresh that follows.
                    try { oldOpts.Leave(); } catch (Exception) { }
                }
                EntryOptions newOpts = _entries[index].Options;
                if (newOpts != null && newOpts.Enter != null)
                {
                    try { newOpts.Enter(dir); } catch (Exception) { }
                }
            }
            RefreshVisuals();
        }

        private EntryOptions FocusedOptions
        {
            // Options of an entry that is no longer available are ignored, so Adjust, Secondary
            // and MoveWithin do nothing there.
            get { return IsAvailableAt(_index) ? _entries[_index].Options : null; }
        }

        /// <summary>Run the focused entry's activate action. False when there is none.</summary>
        public bool Activate()
        {
            if (!IsAvailableAt(_index))
                return false;
            Action activate = _entries[_index].Activate;
            if (activate == null)
                return false;
            activate();
            return true;
        }

        /// <summary>Does the focused entry adjust with Left/Right?</summary>
        public bool CanAdjust
        {
            get { EntryOptions o = FocusedOptions; return o != null && o.Adjust != null; }
        }

        /// <summary>Left/Right at the focused entry.</summary>
        public bool Adjust(int dir)
        {
            EntryOptions o = FocusedOptions;
            if (o == null || o.Adjust == null)
                return false;
            // The adjust action sees only +1 or -1; a zero dir counts as -1.
            o.Adjust(dir > 0 ? 1 : -1);
            return true;
        }

        /// <summary>Does the focused entry answer the dedicated "other action" controller button?</summary>
        public bool HasSecondary
        {
            get { EntryOptions o = FocusedOptions; return o != null && o.Secondary != null; }
        }

        /// <summary>The controller's "other action" button at the focused entry.</summary>
        public bool Secondary()
        {
            EntryOptions o = FocusedOptions;
            if (o == null || o.Secondary == null)
                return false;
            o.Secondary();
            return true;
        }

        /// <summary>A move inside the focused entry. True when the entry consumed the move.</summary>
        public bool MoveWithin(int dir)
        {
            EntryOptions o = FocusedOptions;
            if (o == null || o.MoveWithin == null)
                return false;
            return o.MoveWithin(dir > 0 ? 1 : -1);
        }

        /// <summary>
        /// Show the focus: highlight the focused control (and only it), fire the focus-change
        /// hook, scroll it into view.
        /// </summary>
        public void RefreshVisuals()
        {
            bool active = GHGamepadService.IsActive;
            for (int i = 0; i < _entries.Count; i++)
                ApplyFocused(_entries[i], active && i == _index);

            // the focused view is reported only while the focus is actually shown
            RaiseShownFocusChanged(active ? FocusedView : null);

            if (active && ScrollView != null)
            {
                View f = FocusedView;
                // Hidden controls are not scrolled to; the highlight view is the one brought into
                // view, since it may be larger than the control.
                if (f != null && f.IsVisible)
                    BringIntoView(ScrollView, FocusedHighlight, ScrollToPosition.MakeVisible);
            }
        }

        /// <summary>Remove all focus visuals (the focus state survives).</summary>
        public void ClearVisuals()
        {
            for (int i = 0; i < _entries.Count; i++)
                ApplyFocused(_entries[i], false);
            RaiseShownFocusChanged(null);
        }

        private void RaiseShownFocusChanged(View view)
        {
            Action<View> hook = ShownFocusChanged;
            if (hook == null)
                return;
            try
            {
                // A failing listener must not break the focus refresh.
                hook(view);
            }
            catch (Exception)
            {
            }
        }

        private static void ApplyFocused(Entry entry, bool focused)
        {
            // an entry that asked for it never gets the highlight
            if (entry.Options != null && entry.Options.NoHighlight)
                return;

            // image buttons show the gamepad focus themselves
            var imageButton = entry.View as CustomImageButton;
            // These button types draw their own focus state, so the Highlight view and its
            // background are not touched for them.
            if (imageButton != null)
            {
                imageButton.GamepadFocused = focused;
                return;
            }
            var labeledButton = entry.View as LabeledImageButton;
            if (labeledButton != null)
            {
                labeledButton.GamepadFocused = focused;
                return;
            }
            var rowButton = entry.View as RowImageButton;
            if (rowButton != null)
            {
                rowButton.GamepadFocused = focused;
                return;
            }
            SetHighlight(entry, focused);
        }

        private static void SetHighlight(Entry entry, bool focused)
        {
            var el = entry.Highlight;
            // Idempotent: the original background is captured only on the false-to-true
            // transition, so a repeated focus never saves the highlight color as the original.
            if (el == null || entry.HighlightApplied == focused)
                return;
            try
            {
                if (focused)
                {
                    // Remember whether the background was set locally at all, so blur can clear it
                    // again instead of pinning a value that hides a style or inherited color.
                    entry.OriginalBackgroundSet = el.IsSet(VisualElement.BackgroundColorProperty);
                    entry.OriginalBackground = entry.OriginalBackgroundSet ? el.GetValue(VisualElement.BackgroundColorProperty) : null;
                    el.BackgroundColor = UIUtils.GamepadFocusBackgroundColor;
                }
                else if (entry.OriginalBackgroundSet)
                {
                    el.SetValue(VisualElement.BackgroundColorProperty, entry.OriginalBackground);
                }
                else
                {
                    el.ClearValue(VisualElement.BackgroundColorProperty);
                }
                // Set only after the background change succeeded, so a failed change is tried
                // again on the next call.
                entry.HighlightApplied = focused;
            }
            catch (Exception)
            {
                // disposed element
            }
        }
    }
}
