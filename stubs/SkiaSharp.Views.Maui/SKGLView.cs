// Stand-in for SkiaSharp.Views.Maui.Controls (not served here): the MAUI view that a Skia GL
// surface is painted into. Its platform handler raises PaintSurface and Touch.
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using SkiaSharp;

namespace SkiaSharp.Views.Maui.Controls
{
    public class SKGLView : View, ISKGLView
    {
        public static readonly BindableProperty HasRenderLoopProperty =
            BindableProperty.Create(nameof(HasRenderLoop), typeof(bool), typeof(SKGLView), false);

        public static readonly BindableProperty IgnorePixelScalingProperty =
            BindableProperty.Create(nameof(IgnorePixelScaling), typeof(bool), typeof(SKGLView), false);

        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKGLView), false);

        public event EventHandler<SKPaintGLSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        public bool HasRenderLoop
        {
            get => (bool)GetValue(HasRenderLoopProperty);
            set => SetValue(HasRenderLoopProperty, value);
        }

        public bool IgnorePixelScaling
        {
            get => (bool)GetValue(IgnorePixelScalingProperty);
            set => SetValue(IgnorePixelScalingProperty, value);
        }

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        /// <summary>The size of the surface in pixels, as last painted.</summary>
        public SKSize CanvasSize { get; private set; }

        /// <summary>Asks the platform view for a new paint.</summary>
        public void InvalidateSurface() => Handler?.Invoke(nameof(InvalidateSurface));

        void ISKGLView.OnCanvasSizeChanged(SKSizeI size) => CanvasSize = size;

        void ISKGLView.OnPaintSurface(SKPaintGLSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        void ISKGLView.OnTouch(SKTouchEventArgs e) => Touch?.Invoke(this, e);
    }
}
