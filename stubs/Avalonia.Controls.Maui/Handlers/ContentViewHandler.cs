// Stand-in for Avalonia.Controls.Maui (not served here): pages and content views (one content
// view inside) shown as an Avalonia panel that MAUI's cross-platform layout arranges.
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace Avalonia.Controls.Maui.Handlers
{
    public class ContentViewHandler : ViewHandler<IContentView, LayoutPanel>
    {
        public static IPropertyMapper<IContentView, ContentViewHandler> Mapper = new PropertyMapper<IContentView, ContentViewHandler>(ViewHandler.ViewMapper)
        {
            [nameof(IContentView.Content)] = MapContent,
        };

        public ContentViewHandler() : base(Mapper)
        {
        }

        protected override LayoutPanel CreatePlatformView() => new LayoutPanel();

        public override void SetVirtualView(IView view)
        {
            base.SetVirtualView(view);
            PlatformView.CrossPlatformLayout = VirtualView;
        }

        public static void MapContent(ContentViewHandler handler, IContentView view)
        {
            handler.PlatformView.Children.Clear();
            if (view.PresentedContent is IView content)
                handler.PlatformView.Children.Add((Control)content.ToPlatform(handler.MauiContext));
        }
    }
}
