// Stand-in for Avalonia.Controls.Maui's SkiaSharp views (not served here): the Avalonia control
// behind a MAUI SKGLView. It paints through the view's callback into a raster surface (software
// drawing) and turns pointer input into Skia touch events.
using System;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace Avalonia.Controls.Maui.SkiaSharp.Views.Controls
{
    public class SKGLViewControl : Control
    {
        private const uint GL_RGBA8 = 0x8058;
        private WriteableBitmap _bitmap;
        private SKSizeI _canvasSize;

        /// <summary>Called with the surface to paint, on each render.</summary>
        public Action<SKPaintGLSurfaceEventArgs> PaintSurfaceAction { get; set; }

        /// <summary>Called with each touch; returns whether the touch was handled.</summary>
        public Func<SKTouchEventArgs, bool> TouchAction { get; set; }

        /// <summary>Called when the size of the surface in pixels changes.</summary>
        public Action<SKSizeI> CanvasSizeChangedAction { get; set; }

        /// <summary>Called when a GPU-drawing subclass starts drawing with another GRContext.</summary>
        public Action<GRContext> GRContextChangedAction { get; set; }

        public bool EnableTouchEvents { get; set; }
        public bool IgnorePixelScaling { get; set; }
        /// <summary>
        /// HasRenderLoop is only stored here and nothing reads it, so the control never repaints on
        /// its own; a new frame comes only when Avalonia renders the control again. SkiaSharp's own
        /// GL views, by contrast, keep redrawing while a render loop is on.
        /// </summary>
        public bool HasRenderLoop { get; set; }
        public bool ForceSoftwareRendering { get; set; }

        public override void Render(DrawingContext context)
        {
            Action<SKPaintGLSurfaceEventArgs> paintAction = PaintSurfaceAction;
            Rect bounds = Bounds;
            if (paintAction == null || bounds.Width <= 0 || bounds.Height <= 0)
                return;

            double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
            PixelSize pixels = new PixelSize(Math.Max(1, (int)Math.Ceiling(bounds.Width * scaling)), Math.Max(1, (int)Math.Ceiling(bounds.Height * scaling)));
            if (_bitmap == null || _bitmap.PixelSize != pixels)
            {
                _bitmap?.Dispose();
                _bitmap = new WriteableBitmap(pixels, new Vector(96 * scaling, 96 * scaling), PixelFormat.Bgra8888, AlphaFormat.Premul);
            }
            if (_canvasSize.Width != pixels.Width || _canvasSize.Height != pixels.Height)
            {
                _canvasSize = new SKSizeI(pixels.Width, pixels.Height);
                CanvasSizeChangedAction?.Invoke(_canvasSize);
            }

            using (ILockedFramebuffer framebuffer = _bitmap.Lock())
            {
                SKImageInfo rawInfo = new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                // The painter is given a raster surface over the bitmap's locked memory.
                // SkiaSharp's own GL views draw on the GPU instead. The render target passed with
                // the surface only describes framebuffer 0 at the bitmap's size, and nothing is
                // drawn through it.
                using (SKSurface surface = SKSurface.Create(rawInfo, framebuffer.Address, framebuffer.RowBytes))
                using (GRBackendRenderTarget renderTarget = new GRBackendRenderTarget(pixels.Width, pixels.Height, 0, 8, new GRGlFramebufferInfo(0, GL_RGBA8)))
                {
                    SKImageInfo info = rawInfo;
                    surface.Canvas.Clear(SKColors.Transparent);
                    if (IgnorePixelScaling)
                    {
                        info = new SKImageInfo((int)bounds.Width, (int)bounds.Height, rawInfo.ColorType, SKAlphaType.Premul);
                        surface.Canvas.Scale((float)scaling);
                    }
                    paintAction(new SKPaintGLSurfaceEventArgs(surface, renderTarget, GRSurfaceOrigin.BottomLeft, info, rawInfo));
                    surface.Canvas.Flush();
                }
            }
            context.DrawImage(_bitmap, new Rect(bounds.Size));
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            RaiseTouch(e, SKTouchAction.Entered, SKMouseButton.Unknown, false);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            RaiseTouch(e, SKTouchAction.Exited, SKMouseButton.Unknown, false);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            RaiseTouch(e, SKTouchAction.Pressed, ToButton(e.GetCurrentPoint(this).Properties.PointerUpdateKind), true);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
            bool inContact = properties.IsLeftButtonPressed || properties.IsRightButtonPressed || properties.IsMiddleButtonPressed;
            RaiseTouch(e, SKTouchAction.Moved, SKMouseButton.Unknown, inContact);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            RaiseTouch(e, SKTouchAction.Released, ToButton(e.GetCurrentPoint(this).Properties.PointerUpdateKind), false);
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            RaiseTouch(e, SKTouchAction.WheelChanged, SKMouseButton.Middle, false, (int)(e.Delta.Y * 120));
        }

        private void RaiseTouch(PointerEventArgs e, SKTouchAction action, SKMouseButton button, bool inContact, int wheelDelta = 0)
        {
            Func<SKTouchEventArgs, bool> touchAction = TouchAction;
            if (!EnableTouchEvents || touchAction == null)
                return;
            Point position = e.GetPosition(this);
            // Locations are in pixels unless pixel scaling is ignored.
            double scale = IgnorePixelScaling ? 1.0 : TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
            SKTouchDeviceType device = e.Pointer.Type switch
            {
                PointerType.Touch => SKTouchDeviceType.Touch,
                PointerType.Pen => SKTouchDeviceType.Pen,
                _ => SKTouchDeviceType.Mouse,
            };
            SKTouchEventArgs args = new SKTouchEventArgs(e.Pointer.Id, action, button, device,
                new SKPoint((float)(position.X * scale), (float)(position.Y * scale)), inContact, wheelDelta);
            if (touchAction(args))
                e.Handled = true;
        }

        private static SKMouseButton ToButton(PointerUpdateKind kind) => kind switch
        {
            PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => SKMouseButton.Left,
            PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => SKMouseButton.Right,
            PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => SKMouseButton.Middle,
            _ => SKMouseButton.Unknown,
        };
    }
}
