// Stand-in for Avalonia.Controls.Maui's SkiaSharp views (not served here): the MAUI handler that
// shows an SKGLView as an SKGLViewControl.
using Avalonia.Controls.Maui.Handlers;
using Avalonia.Controls.Maui.SkiaSharp.Views.Controls;
using Avalonia.Layout;
using Microsoft.Maui;
using Microsoft.Maui.Primitives;
using SkiaSharp.Views.Maui;

namespace Avalonia.Controls.Maui.SkiaSharp.Views.Handlers
{
    public class SKGLViewHandler : ViewHandler<ISKGLView, SKGLViewControl>
    {
        /// <summary>Makes new platform views draw in software only.</summary>
        public static bool ForceSoftwareRendering { get; set; }

        public static PropertyMapper<ISKGLView, SKGLViewHandler> Mapper = new(ViewHandler.ViewMapper)
        {
            [nameof(ISKGLView.EnableTouchEvents)] = (handler, view) => handler.PlatformView.EnableTouchEvents = view.EnableTouchEvents,
            [nameof(ISKGLView.IgnorePixelScaling)] = (handler, view) => handler.PlatformView.IgnorePixelScaling = view.IgnorePixelScaling,
            [nameof(ISKGLView.HasRenderLoop)] = (handler, view) => handler.PlatformView.HasRenderLoop = view.HasRenderLoop,
            [nameof(IView.HorizontalLayoutAlignment)] = MapLayoutAlignment,
            [nameof(IView.VerticalLayoutAlignment)] = MapLayoutAlignment,
        };

        public static CommandMapper<ISKGLView, SKGLViewHandler> CommandMapper = new(ViewHandler.ViewCommandMapper)
        {
            ["InvalidateSurface"] = MapInvalidateSurface,
        };

        public SKGLViewHandler() : base(Mapper, CommandMapper)
        {
        }

        public SKGLViewHandler(IPropertyMapper mapper, CommandMapper commandMapper) : base(mapper ?? Mapper, commandMapper ?? CommandMapper)
        {
        }

        protected override SKGLViewControl CreatePlatformView()
        {
            return new SKGLViewControl { ForceSoftwareRendering = ForceSoftwareRendering };
        }

        protected override void ConnectHandler(SKGLViewControl platformView)
        {
            base.ConnectHandler(platformView);
            platformView.PaintSurfaceAction = args => VirtualView?.OnPaintSurface(args);
            platformView.CanvasSizeChangedAction = size => VirtualView?.OnCanvasSizeChanged(size);
            platformView.TouchAction = args =>
            {
                VirtualView?.OnTouch(args);
                return args.Handled;
            };
        }

        protected override void DisconnectHandler(SKGLViewControl platformView)
        {
            platformView.PaintSurfaceAction = null;
            platformView.CanvasSizeChangedAction = null;
            platformView.TouchAction = null;
            base.DisconnectHandler(platformView);
        }

        /// <summary>Aligns the control inside the frame that MAUI's layout gives it.</summary>
        public static void MapLayoutAlignment(SKGLViewHandler handler, ISKGLView view)
        {
            handler.PlatformView.HorizontalAlignment = view.HorizontalLayoutAlignment switch
            {
                LayoutAlignment.Start => HorizontalAlignment.Left,
                LayoutAlignment.Center => HorizontalAlignment.Center,
                LayoutAlignment.End => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Stretch,
            };
            handler.PlatformView.VerticalAlignment = view.VerticalLayoutAlignment switch
            {
                LayoutAlignment.Start => VerticalAlignment.Top,
                LayoutAlignment.Center => VerticalAlignment.Center,
                LayoutAlignment.End => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Stretch,
            };
        }

        public static void MapInvalidateSurface(SKGLViewHandler handler, ISKGLView view, object args)
        {
            handler.PlatformView?.InvalidateVisual();
        }
    }
}
