// Stand-in for Avalonia.Controls.Maui (not served here): the base of the MAUI handlers whose
// platform views are Avalonia controls. MAUI's own cross-platform layout measures and arranges
// the views; this base hands those requests to the Avalonia control.
using System;
using Microsoft.Maui;
using MauiRect = Microsoft.Maui.Graphics.Rect;
using MauiSize = Microsoft.Maui.Graphics.Size;

namespace Avalonia.Controls.Maui.Handlers
{
    /// <summary>The mappers that every view handler of this backend starts from.</summary>
    public static class ViewHandler
    {
        public static IPropertyMapper<IView, IViewHandler> ViewMapper = new PropertyMapper<IView, IViewHandler>(Microsoft.Maui.Handlers.ViewHandler.ViewMapper)
        {
            [nameof(IView.Visibility)] = (handler, view) => Control(handler).IsVisible = view.Visibility == Visibility.Visible,
            [nameof(IView.IsEnabled)] = (handler, view) => Control(handler).IsEnabled = view.IsEnabled,
            [nameof(IView.Opacity)] = (handler, view) => Control(handler).Opacity = view.Opacity,
            [nameof(IView.AutomationId)] = (handler, view) => Control(handler).Name = view.AutomationId,
            [nameof(IView.InputTransparent)] = (handler, view) => Control(handler).IsHitTestVisible = !view.InputTransparent,
            [nameof(IView.Background)] = MapBackground,
        };

        public static CommandMapper<IView, IViewHandler> ViewCommandMapper = new CommandMapper<IView, IViewHandler>(Microsoft.Maui.Handlers.ViewHandler.ViewCommandMapper)
        {
            [nameof(IView.Focus)] = MapFocus,
            [nameof(IView.InvalidateMeasure)] = (handler, view, args) => Control(handler).InvalidateMeasure(),
        };

        private static Control Control(IViewHandler handler) => (Control)handler.PlatformView;

        /// <summary>Solid backgrounds of panels, borders and templated controls.</summary>
        public static void MapBackground(IViewHandler handler, IView view)
        {
            // Only a SolidPaint gives a brush; a gradient or image paint clears the background
            // here, where MAUI's platform handlers draw it.
            Avalonia.Media.IBrush brush = ToBrush(view.Background);
            switch (handler.PlatformView)
            {
                case Panel panel: panel.Background = brush; break;
                case Border border: border.Background = brush; break;
                case TextBlock textBlock: textBlock.Background = brush; break;
                case Primitives.TemplatedControl templated: templated.Background = brush; break;
            }
        }

        public static Avalonia.Media.IBrush ToBrush(Microsoft.Maui.Graphics.Paint paint)
        {
            return paint is Microsoft.Maui.Graphics.SolidPaint solid && solid.Color != null ? ToBrush(solid.Color) : null;
        }

        public static Avalonia.Media.IBrush ToBrush(Microsoft.Maui.Graphics.Color color)
        {
            if (color == null)
                return null;
            color.ToRgba(out byte r, out byte g, out byte b, out byte a);
            return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(a, r, g, b));
        }

        private static void MapFocus(IViewHandler handler, IView view, object args)
        {
            bool focused = Control(handler).Focus();
            if (args is FocusRequest request)
                request.TrySetResult(focused);
        }
    }

    /// <summary>
    /// A MAUI handler whose platform view is an Avalonia control. MAUI's layout asks it for the
    /// control's desired size and places the control in its parent panel.
    /// </summary>
    public abstract class ViewHandler<TVirtualView, TPlatformView> : Microsoft.Maui.Handlers.ViewHandler<TVirtualView, TPlatformView>
        where TVirtualView : class, IView
        where TPlatformView : Control
    {
        protected ViewHandler(IPropertyMapper mapper, CommandMapper commandMapper = null)
            : base(mapper, commandMapper ?? ViewHandler.ViewCommandMapper)
        {
        }

        public override MauiSize GetDesiredSize(double widthConstraint, double heightConstraint)
        {
            TPlatformView control = PlatformView;
            if (control == null || VirtualView == null)
                return MauiSize.Zero;
            // A view with Visibility.Hidden has IsVisible false, and Avalonia measures an
            // invisible control as zero, so unless Width or Height is set it takes no space here,
            // while MAUI keeps the space of a hidden view.
            control.Measure(new Size(widthConstraint, heightConstraint));
            double width = Explicit(VirtualView.Width, control.DesiredSize.Width, VirtualView.MinimumWidth, VirtualView.MaximumWidth);
            double height = Explicit(VirtualView.Height, control.DesiredSize.Height, VirtualView.MinimumHeight, VirtualView.MaximumHeight);
            return new MauiSize(width, height);
        }

        public override void PlatformArrange(MauiRect frame)
        {
            PlatformView?.Arrange(new Rect(frame.X, frame.Y, Math.Max(0, frame.Width), Math.Max(0, frame.Height)));
        }

        private static double Explicit(double requested, double measured, double minimum, double maximum)
        {
            double size = double.IsNaN(requested) || requested < 0 ? measured : requested;
            if (!double.IsNaN(minimum) && minimum >= 0)
                size = Math.Max(size, minimum);
            if (!double.IsNaN(maximum) && maximum >= 0)
                size = Math.Min(size, maximum);
            return size;
        }
    }
}
