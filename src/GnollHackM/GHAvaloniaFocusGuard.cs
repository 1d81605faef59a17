using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

using Page = Microsoft.Maui.Controls.Page;

namespace GnollHackM;

// Keeps the keyboard focus of the hosting window away from controls that are covered by the pages
// of Maui modal navigation: covered targets of Tab/arrow key navigation are redirected to the next
// control in the same order that is not covered.
internal static class GHAvaloniaFocusGuard
{
    // Upper bound for the number of elements visited while looking for an uncovered target.
    private const int MaxRedirectSteps = 64;

    /// <summary>
    /// Only one window is guarded at a time; a later Attach replaces the window that the handlers
    /// consult.
    /// </summary>
    private static Window? _window;
    /// <summary>
    /// Direction of the most recent key press, or null for keys that are not Tab or arrows;
    /// OnGettingFocus reads it to pick the redirect direction.
    /// </summary>
    private static NavigationDirection? _lastDirection;

    public static void Attach(Window window)
    {
        if (window == null)
            return;

        _window = window;

        // Focus changes to covered controls are redirected to an uncovered one or cancelled.
        window.AddHandler(InputElement.GettingFocusEvent, OnGettingFocus, RoutingStrategies.Bubble, handledEventsToo: true);

        // Tunnel, so that the navigation direction of the key is known before the focus moves.
        window.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    public static void Detach(Window window)
    {
        if (window == null)
            return;

        window.RemoveHandler(InputElement.GettingFocusEvent, OnGettingFocus);
        window.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        // Detaching a window other than the current one only removes its handlers and keeps the
        // current window.
        if (_window == window)
            _window = null;
    }

    public static void OnModalPushed(object? sender, Microsoft.Maui.Controls.ModalPushedEventArgs e)
    {
        ClearFocusOutsideTopPage(sender as Microsoft.Maui.Controls.Window, e?.Modal, null);
    }

    public static void OnModalPopped(object? sender, Microsoft.Maui.Controls.ModalPoppedEventArgs e)
    {
        ClearFocusOutsideTopPage(sender as Microsoft.Maui.Controls.Window, null, e?.Modal);
    }

    private static void ClearFocusOutsideTopPage(Microsoft.Maui.Controls.Window? mauiWindow, Page? pushed, Page? popped)
    {
        if (mauiWindow == null || _window == null)
            return;

        // Deferred, so that the page pushed or popped has its platform view in place.
        Dispatcher.UIThread.Post(() => ClearFocusOutsideTopPageNow(mauiWindow, pushed, popped), DispatcherPriority.Loaded);
    }

    private static void ClearFocusOutsideTopPageNow(Microsoft.Maui.Controls.Window mauiWindow, Page? pushed, Page? popped)
    {
        if (_window == null)
            return;

        IFocusManager? topLevelFocusManager = _window.FocusManager;
        if (topLevelFocusManager == null)
            return;

        // Nothing to do when focus is empty or the focused element is not a visual.
        if (topLevelFocusManager.GetFocusedElement() is not Avalonia.Visual focused)
            return;

        Visual? topPageVisual = GetTopPageVisual(mauiWindow, pushed, popped);
        // When the top page has no Avalonia visual, focus is left alone rather than cleared.
        if (topPageVisual != null && !topPageVisual.IsVisualAncestorOf(focused))
            topLevelFocusManager.Focus(null, NavigationMethod.Unspecified, KeyModifiers.None);
    }

    // Top page of the modal stack, skipping the page being popped; without modal pages, the pushed
    // page or the page of the window.
    private static Visual? GetTopPageVisual(Microsoft.Maui.Controls.Window mauiWindow, Page? pushed, Page? popped)
    {
        Page? topPage = null;
        System.Collections.Generic.IReadOnlyList<Page>? modalStack = mauiWindow.Navigation?.ModalStack;
        if (modalStack != null)
        {
            // Walks from the top of the modal stack down; the popped page may still be listed
            // while the pop event is raised.
            for (int i = modalStack.Count - 1; i >= 0 && topPage == null; i--)
            {
                if (modalStack[i] != popped)
                    topPage = modalStack[i];
            }
        }

        if (topPage == null)
            topPage = pushed ?? mauiWindow.Page;

        return topPage?.Handler?.PlatformView as Visual;
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        NavigationDirection? direction = GetNavigationDirection(e);
        // Recorded for every key, so a non-navigation key clears the direction and later focus
        // moves fall back to the Tab order.
        _lastDirection = direction;

        Window? window = _window;
        if (window?.FocusManager is not IFocusManager fm)
            return;

        Visual? focused = fm.GetFocusedElement() as Visual;
        if (focused == null || !IsCovered(window, focused))
            return;

        // Focus that is already under a covering page is cleared before the key reaches it.
        fm.Focus(null, NavigationMethod.Unspecified, KeyModifiers.None);

        // Only non-navigation keys are swallowed, and only when GHAvaloniaKeyboard.KeyDownRouted
        // is set; Tab and arrows keep going so focus navigation can still run.
        if (!e.Handled
            && direction == null
            && GHAvaloniaKeyboard.KeyDownRouted)
        {
            e.Handled = true;
        }
    }

    // Tab and the arrow keys map to a navigation direction; other keys to none.
    private static NavigationDirection? GetNavigationDirection(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Tab:
                return (e.KeyModifiers & KeyModifiers.Shift) != 0 ? NavigationDirection.Previous : NavigationDirection.Next;
            case Key.Down:
                return NavigationDirection.Down;
            case Key.Up:
                return NavigationDirection.Up;
            case Key.Right:
                return NavigationDirection.Right;
            case Key.Left:
                return NavigationDirection.Left;
            default:
                return null;
        }
    }

    // Tab and directional focus moves to covered controls are redirected to the first uncovered
    // control in the same direction, or cancelled if there is none.
    private static void OnGettingFocus(object? sender, FocusChangingEventArgs e)
    {
        // Pointer and programmatic focus changes are not redirected.
        if (e.NavigationMethod != NavigationMethod.Directional && e.NavigationMethod != NavigationMethod.Tab)
            return;

        Window? window = _window;
        if (window == null)
            return;

        if (e.NewFocusedElement is not Avalonia.Visual visual || !IsCovered(window, visual))
            return;

        NavigationDirection? navigationDirection;
        bool explicitDirection = false;
        if (e.NavigationMethod == NavigationMethod.Tab)
        {
            navigationDirection = (e.KeyModifiers & KeyModifiers.Shift) != 0
                ? NavigationDirection.Previous
                : NavigationDirection.Next;
        }
        else
        {
            NavigationDirection? lastDirection = _lastDirection;
            // Only arrow keys give a spatial direction; a Directional move caused by any other key
            // uses the Tab order.
            explicitDirection = lastDirection is NavigationDirection.Right
                or NavigationDirection.Down
                or NavigationDirection.Left
                or NavigationDirection.Up;
            navigationDirection = explicitDirection
                ? lastDirection!.Value
                : NavigationDirection.Next;
        }

        // The focus manager of the visual's own top level is preferred over the guarded window's.
        IFocusManager? fm = TopLevel.GetTopLevel(visual)?.FocusManager ?? window.FocusManager;
        if (fm == null)
            return;

        // The search starts at the covered target, so the next candidate lies past it in the same
        // direction.
        IInputElement? uncovered = FindUncoveredElement(fm, window, e.NewFocusedElement!, navigationDirection!.Value);
        if (uncovered == null && explicitDirection)
        {
            // Nothing uncovered in the arrow direction; fall back to the Tab order.
            uncovered = FindUncoveredElement(fm, window, e.NewFocusedElement!, NavigationDirection.Next);
        }

        if (uncovered != null)
            e.TrySetNewFocusedElement(uncovered);
        else
            e.TryCancel();
    }

    // Steps from the start element in the given direction until an uncovered element is found,
    // stopping when the search ends, repeats itself or exceeds MaxRedirectSteps.
    private static IInputElement? FindUncoveredElement(IFocusManager fm, Window window, IInputElement start, NavigationDirection direction)
    {
        // Holds every element seen, so a navigation order that loops back ends the search with
        // null instead of spinning until the step limit.
        var tried = new System.Collections.Generic.HashSet<IInputElement>();
        tried.Add(start);

        IInputElement? cur = start;
        for (int i = 0; i < MaxRedirectSteps; i++)
        {
            IInputElement? next = fm.FindNextElement(direction, new FindNextElementOptions() { FocusedElement = cur });
            if (next == null || !tried.Add(next))
                return null;

            if (next is Avalonia.Visual v && !IsCovered(window, v))
                return next;

            cur = next;
        }

        return null;
    }

    // A visual is covered when the hit test at the center of its visible bounds finds an element
    // that is neither the visual itself nor one of its ancestors or descendants.
    private static bool IsCovered(Window window, Avalonia.Visual visual)
    {
        // Detached, unrendered or fully clipped visuals count as uncovered, so they are never
        // redirected away from.
        if (window == null || visual == null || !visual.IsAttachedToVisualTree())
            return false;

        Avalonia.VisualTree.TransformedBounds? bounds = visual.GetTransformedBounds();
        if (!bounds.HasValue || bounds.Value.Clip.Width <= 0 || bounds.Value.Clip.Height <= 0)
            return false;

        // One sample point: a control only partly covered counts as uncovered when its center is
        // visible, and as covered when only its center is hidden.
        Visual? hit = window.InputHitTest(bounds.Value.Clip.Center) as Visual;
        // Hits on a child, such as the text presenter inside a TextBox, or on a parent do not
        // count as covering.
        if (hit == null || hit == visual || visual.IsVisualAncestorOf(hit) || hit.IsVisualAncestorOf(visual))
            return false;

        return true;
    }
}
