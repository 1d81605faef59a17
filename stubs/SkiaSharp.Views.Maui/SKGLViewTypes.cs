// Stand-in for SkiaSharp.Views.Maui.Core (not served here): the cross-platform side of the
// OpenGL-backed Skia view - its view interface and the paint and touch event arguments.
using System;
using Microsoft.Maui;
using SkiaSharp;

namespace SkiaSharp.Views.Maui
{
    /// <summary>The MAUI view that a platform Skia GL view paints for.</summary>
    public interface ISKGLView : IView
    {
        bool HasRenderLoop { get; }
        bool IgnorePixelScaling { get; }
        bool EnableTouchEvents { get; }
        void OnCanvasSizeChanged(SKSizeI size);
        void OnPaintSurface(SKPaintGLSurfaceEventArgs e);
        void OnTouch(SKTouchEventArgs e);
    }

    public class SKPaintGLSurfaceEventArgs : EventArgs
    {
        public SKPaintGLSurfaceEventArgs(SKSurface surface, GRBackendRenderTarget renderTarget, GRSurfaceOrigin origin, SKImageInfo info, SKImageInfo rawInfo)
        {
            Surface = surface;
            BackendRenderTarget = renderTarget;
            Origin = origin;
            Info = info;
            RawInfo = rawInfo;
        }

        public SKSurface Surface { get; }
        public GRBackendRenderTarget BackendRenderTarget { get; }
        public GRSurfaceOrigin Origin { get; }
        /// <summary>The size the painter works in (logical units when pixel scaling is ignored).</summary>
        public SKImageInfo Info { get; }
        /// <summary>The size of the surface in pixels.</summary>
        public SKImageInfo RawInfo { get; }
    }

    public enum SKTouchAction
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Cancelled,
        Exited,
        WheelChanged,
    }

    public enum SKMouseButton
    {
        Unknown,
        Left,
        Middle,
        Right,
    }

    public enum SKTouchDeviceType
    {
        Touch,
        Mouse,
        Pen,
    }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKMouseButton mouseButton, SKTouchDeviceType deviceType, SKPoint location, bool inContact)
            : this(id, type, mouseButton, deviceType, location, inContact, 0)
        {
        }

        public SKTouchEventArgs(long id, SKTouchAction type, SKMouseButton mouseButton, SKTouchDeviceType deviceType, SKPoint location, bool inContact, int wheelDelta)
        {
            Id = id;
            ActionType = type;
            MouseButton = mouseButton;
            DeviceType = deviceType;
            Location = location;
            InContact = inContact;
            WheelDelta = wheelDelta;
        }

        public long Id { get; }
        public SKTouchAction ActionType { get; }
        public SKMouseButton MouseButton { get; }
        public SKTouchDeviceType DeviceType { get; }
        public SKPoint Location { get; }
        public bool InContact { get; }
        public int WheelDelta { get; }
        /// <summary>Set by a handler that consumed the touch.</summary>
        public bool Handled { get; set; }
    }
}
