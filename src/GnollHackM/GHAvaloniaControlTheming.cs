using Avalonia.Media;

namespace GnollHackM;

/// <summary>
/// Turns the MAUI colours of the program into the brushes that Avalonia controls and their
/// theme resources take.
/// </summary>
internal static class GHAvaloniaControlTheming
{
    public static IBrush ToBrush(Microsoft.Maui.Graphics.Color color)
    {
        color.ToRgba(out byte red, out byte green, out byte blue, out byte alpha);
        return new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
    }
}
