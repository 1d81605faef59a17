using System;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace GnollHackM
{
    /// <summary>
    /// The base of the program's image buttons: a MAUI view painted with Skia that clicks on a tap or mouse click inside it
    /// or on PerformClick, and shows the gamepad focus (GamepadFocused, set by GHGamepadFocusList) with GHGamepadFocusGlow.
    /// </summary>
    public abstract class GHSkiaButtonView : SKGLView
    {
        private bool _gamepadFocused;
        private long _pressedId = -1;

        protected GHSkiaButtonView()
        {
            EnableTouchEvents = true;
            PaintSurface += OnPaintSurface;
            Touch += OnTouch;
        }

        public event EventHandler Clicked;

        public SKImage Image { get; set; }

        /// <summary>The gamepad focus is on the button; a change repaints it.</summary>
        public bool GamepadFocused
        {
            get { return _gamepadFocused; }
            set
            {
                if (_gamepadFocused == value)
                    return;
                _gamepadFocused = value;
                InvalidateSurface();
            }
        }

        public void PerformClick()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        private void OnTouch(object sender, SKTouchEventArgs e)
        {
            if (e.ActionType == SKTouchAction.Pressed)
                _pressedId = e.Id;
            else if (e.ActionType == SKTouchAction.Released)
            {
                // A press clicks when it is released inside the button.
                bool inside = e.Location.X >= 0 && e.Location.Y >= 0 && e.Location.X <= CanvasSize.Width && e.Location.Y <= CanvasSize.Height;
                bool click = _pressedId == e.Id && inside;
                _pressedId = -1;
                if (click)
                    PerformClick();
            }
            else if (e.ActionType == SKTouchAction.Cancelled)
                _pressedId = -1;
            else
                return;
            e.Handled = true;
        }

        private void OnPaintSurface(object sender, SKPaintGLSurfaceEventArgs e)
        {
            // The surface is in pixels unless pixel scaling is ignored; scale is pixels per unit.
            float scale = Width > 0 && !IgnorePixelScaling ? (float)(e.Info.Width / Width) : 1f;
            Paint(e.Surface.Canvas, new SKRect(0, 0, e.Info.Width, e.Info.Height), scale);
        }

        protected abstract void Paint(SKCanvas canvas, SKRect bounds, float scale);

        /// <summary>Draws the image fitted into the area, centred, with the focus glow and colours while focused.</summary>
        protected void DrawImage(SKCanvas canvas, SKRect area, float scale)
        {
            SKImage image = Image;
            if (image == null || area.Width < 1 || area.Height < 1)
                return;
            float fit = Math.Min(area.Width / image.Width, area.Height / image.Height);
            float width = image.Width * fit;
            float height = image.Height * fit;
            SKRect dest = SKRect.Create(area.MidX - width / 2, area.MidY - height / 2, width, height);
            if (GamepadFocused)
                GHGamepadFocusGlow.DrawImageGlow(canvas, image, dest, scale);
            using (SKPaint paint = new SKPaint { ColorFilter = GamepadFocused ? GHGamepadFocusGlow.FocusedImageColorFilter : null })
                canvas.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear), paint);
        }

        protected static void DrawText(SKCanvas canvas, string text, float x, float y, SKTextAlign align, float size, SKColor color)
        {
            if (string.IsNullOrEmpty(text))
                return;
            using (SKFont font = new SKFont(SKTypeface.Default, size))
            using (SKPaint paint = new SKPaint { Color = color, IsAntialias = true })
                canvas.DrawText(text, x, y, align, font, paint);
        }
    }

    /// <summary>An image button; the image fills it but for the room of its glow.</summary>
    public class CustomImageButton : GHSkiaButtonView
    {
        protected override void Paint(SKCanvas canvas, SKRect bounds, float scale)
        {
            float extent = GHGamepadFocusGlow.ImageGlowExtent * scale;
            DrawImage(canvas, SKRect.Inflate(bounds, -extent, -extent), scale);
        }
    }

    /// <summary>An image button with its label below the image.</summary>
    public class LabeledImageButton : GHSkiaButtonView
    {
        private const float LabelSize = 13f;

        public string Text { get; set; }

        protected override void Paint(SKCanvas canvas, SKRect bounds, float scale)
        {
            float extent = GHGamepadFocusGlow.ImageGlowExtent * scale;
            float label_height = LabelSize * scale * 1.4f;
            SKRect image_area = new SKRect(bounds.Left + extent, bounds.Top + extent, bounds.Right - extent, bounds.Bottom - label_height - extent);
            DrawImage(canvas, image_area, scale);
            DrawText(canvas, Text, bounds.MidX, bounds.Bottom - label_height * 0.3f, SKTextAlign.Center, LabelSize * scale, SKColors.White);
        }
    }

    /// <summary>A full-width row: an icon at the left and the text beside it; the focus glows around the row.</summary>
    public class RowImageButton : GHSkiaButtonView
    {
        private const float TextSize = 16f;
        private const float CornerRadius = 8f;
        private static readonly SKColor RowColor = new SKColor(0, 0, 0, 160);
        private static readonly SKColor GlowColor = new SKColor(255, 168, 0, 220);

        public string Text { get; set; }

        protected override void Paint(SKCanvas canvas, SKRect bounds, float scale)
        {
            float extent = GHGamepadFocusGlow.ImageGlowExtent * scale;
            SKRect row = SKRect.Inflate(bounds, -extent, -extent);
            if (row.Width < 1 || row.Height < 1)
                return;
            using (SKPaint paint = new SKPaint())
            {
                if (GamepadFocused)
                    GHGamepadFocusGlow.DrawRowGlow(canvas, row, CornerRadius * scale, scale, GlowColor, paint);
                paint.Color = RowColor;
                canvas.DrawRoundRect(row, CornerRadius * scale, CornerRadius * scale, paint);
            }
            float padding = row.Height * 0.15f;
            SKRect icon = SKRect.Create(row.Left + padding, row.Top + padding, row.Height - 2 * padding, row.Height - 2 * padding);
            DrawImage(canvas, icon, scale);
            DrawText(canvas, Text, icon.Right + 2 * padding, row.MidY + TextSize * scale * 0.35f, SKTextAlign.Left, TextSize * scale, SKColors.White);
        }
    }
}
