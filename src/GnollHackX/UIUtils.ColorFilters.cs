using SkiaSharp;

namespace GnollHackX
{
    public static partial class UIUtils
    {
        /// <summary>Grayscale at half opacity, for icons of commands that cannot be used now.</summary>
        public static readonly SKColorFilter GrayedColorFilter =
            SKColorFilter.CreateColorMatrix(new[] {
                0.2126f, 0.7152f, 0.0722f, 0.00f, 0.00f,
                0.2126f, 0.7152f, 0.0722f, 0.00f, 0.00f,
                0.2126f, 0.7152f, 0.0722f, 0.00f, 0.00f,
                0.0000f, 0.0000f, 0.0000f, 0.50f, 0.00f });

        /// <summary>Lifts an icon toward white, for the highlighted slot.</summary>
        public static readonly SKColorFilter HighlightColorFilter =
            SKColorFilter.CreateColorMatrix(new[] {
                0.55f, 0.00f, 0.00f, 0.00f, 0.45f,
                0.00f, 0.55f, 0.00f, 0.00f, 0.45f,
                0.00f, 0.00f, 0.55f, 0.00f, 0.45f,
                0.00f, 0.00f, 0.00f, 1.00f, 0.00f });
    }
}
