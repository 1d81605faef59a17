using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GnollHackM;

/// <summary>
/// A one-pixel, nearly transparent control that alternates between two brushes each time it is
/// pulsed, forcing a new frame to be rendered. It is not hit-test visible and not focusable.
/// </summary>
public sealed class GHAvaloniaPresentKeepAlive : Control
{
    /// <summary>
    /// Alpha 1 and 2 out of 255 are different enough to force a real redraw, yet remain practically
    /// invisible.
    /// </summary>
    private static readonly IImmutableSolidColorBrush _firstBrush =
        new ImmutableSolidColorBrush(Color.FromArgb(1, 0, 0, 0));
    private static readonly IImmutableSolidColorBrush _secondBrush =
        new ImmutableSolidColorBrush(Color.FromArgb(2, 0, 0, 0));
    private static readonly Rect _pixel = new(0, 0, 1, 1);
    private bool _useSecondBrush;

    public GHAvaloniaPresentKeepAlive()
    {
        Width = 1;
        Height = 1;
        IsHitTestVisible = false;
        Focusable = false;
    }

    /// <summary>
    /// Flipping the brush makes each frame differ from the last, so a repeated pulse cannot be
    /// skipped as an unchanged frame.
    /// </summary>
    public void Pulse()
    {
        _useSecondBrush = !_useSecondBrush;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
        => context.FillRectangle(_useSecondBrush ? _secondBrush : _firstBrush, _pixel);
}
