// Stand-in for Avalonia.Controls.Maui (not served here): the MAUI ScrollView shown as an Avalonia
// ScrollViewer (vertical). MAUI's own layout of the ScrollView measures and places its content;
// scroll requests move the ScrollViewer, and its offset is reported back to the ScrollView.
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace Avalonia.Controls.Maui.Handlers
{
    public class ScrollViewHandler : ViewHandler<IScrollView, ScrollViewer>
    {
        /// <summary>
        /// Orientation and the scroll bar visibilities are not mapped, so the ScrollViewer keeps
        /// Avalonia's defaults, unlike MAUI's ScrollView.
        /// </summary>
        public static IPropertyMapper<IScrollView, ScrollViewHandler> Mapper = new PropertyMapper<IScrollView, ScrollViewHandler>(ViewHandler.ViewMapper)
        {
            [nameof(IContentView.Content)] = MapContent,
        };

        public static CommandMapper<IScrollView, ScrollViewHandler> CommandMapper = new(ViewHandler.ViewCommandMapper)
        {
            [nameof(IScrollView.RequestScrollTo)] = MapRequestScrollTo,
        };

        public ScrollViewHandler() : base(Mapper, CommandMapper)
        {
        }

        protected override ScrollViewer CreatePlatformView() => new ScrollViewer { Content = new LayoutPanel() };

        public override void SetVirtualView(IView view)
        {
            base.SetVirtualView(view);
            ((LayoutPanel)PlatformView.Content).CrossPlatformLayout = VirtualView;
        }

        protected override void ConnectHandler(ScrollViewer platformView)
        {
            base.ConnectHandler(platformView);
            platformView.ScrollChanged += OnScrollChanged;
        }

        protected override void DisconnectHandler(ScrollViewer platformView)
        {
            platformView.ScrollChanged -= OnScrollChanged;
            base.DisconnectHandler(platformView);
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (VirtualView == null)
                return;
            VirtualView.HorizontalOffset = PlatformView.Offset.X;
            VirtualView.VerticalOffset = PlatformView.Offset.Y;
        }

        public static void MapContent(ScrollViewHandler handler, IScrollView view)
        {
            LayoutPanel panel = (LayoutPanel)handler.PlatformView.Content;
            panel.Children.Clear();
            if (view.PresentedContent is IView content)
                panel.Children.Add((Control)content.ToPlatform(handler.MauiContext));
        }

        /// <summary>
        /// The request's Instant flag is ignored: the offset always jumps, where MAUI's platform
        /// handlers animate a scroll that is not instant.
        /// </summary>
        public static void MapRequestScrollTo(ScrollViewHandler handler, IScrollView view, object args)
        {
            if (args is ScrollToRequest request)
                handler.PlatformView.Offset = new Vector(request.HorizontalOffset, request.VerticalOffset);
            view.ScrollFinished();
        }
    }
}
