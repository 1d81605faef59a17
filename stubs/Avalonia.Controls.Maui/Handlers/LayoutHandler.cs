// Stand-in for Avalonia.Controls.Maui (not served here): MAUI layouts (Grid, StackLayout, ...)
// shown as an Avalonia panel. MAUI's own layout manager measures and places the children.
using System;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using MauiRect = Microsoft.Maui.Graphics.Rect;

namespace Avalonia.Controls.Maui.Handlers
{
    /// <summary>An Avalonia panel whose children are placed by a MAUI cross-platform layout.</summary>
    public class LayoutPanel : Panel
    {
        public ICrossPlatformLayout CrossPlatformLayout { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (CrossPlatformLayout == null)
                return base.MeasureOverride(availableSize);
            Microsoft.Maui.Graphics.Size size = CrossPlatformLayout.CrossPlatformMeasure(availableSize.Width, availableSize.Height);
            return new Size(size.Width, size.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (CrossPlatformLayout == null)
                return base.ArrangeOverride(finalSize);
            CrossPlatformLayout.CrossPlatformArrange(new MauiRect(0, 0, finalSize.Width, finalSize.Height));
            return finalSize;
        }
    }

    public class LayoutHandler : ViewHandler<ILayout, LayoutPanel>, ILayoutHandler
    {
        /// <summary>
        /// ILayout.ClipsToBounds is not mapped, so the panel never clips, where MAUI's layout
        /// handlers clip when it is true.
        /// </summary>
        public static IPropertyMapper<ILayout, ILayoutHandler> Mapper = new PropertyMapper<ILayout, ILayoutHandler>(ViewHandler.ViewMapper);

        /// <summary>
        /// There is no UpdateZIndex entry here, unlike MAUI's own LayoutHandler.CommandMapper, so
        /// MAUI's ZIndex mapping, which invokes that command on the parent layout's handler,
        /// reaches nothing; UpdateZIndex runs only when called directly.
        /// </summary>
        public static CommandMapper<ILayout, ILayoutHandler> CommandMapper = new(ViewHandler.ViewCommandMapper)
        {
            [nameof(ILayoutHandler.Add)] = (handler, layout, args) => { if (args is LayoutHandlerUpdate u) handler.Add(u.View); },
            [nameof(ILayoutHandler.Remove)] = (handler, layout, args) => { if (args is LayoutHandlerUpdate u) handler.Remove(u.View); },
            [nameof(ILayoutHandler.Insert)] = (handler, layout, args) => { if (args is LayoutHandlerUpdate u) handler.Insert(u.Index, u.View); },
            [nameof(ILayoutHandler.Update)] = (handler, layout, args) => { if (args is LayoutHandlerUpdate u) handler.Update(u.Index, u.View); },
            [nameof(ILayoutHandler.Clear)] = (handler, layout, args) => handler.Clear(),
        };

        public LayoutHandler() : base(Mapper, CommandMapper)
        {
        }

        protected override LayoutPanel CreatePlatformView() => new LayoutPanel();

        public override void SetVirtualView(IView view)
        {
            base.SetVirtualView(view);
            PlatformView.CrossPlatformLayout = VirtualView;
            PlatformView.Children.Clear();
            foreach (IView child in VirtualView)
                PlatformView.Children.Add(ToControl(child));
        }

        public void Add(IView child) => Insert(VirtualView.IndexOf(child), child);

        public void Insert(int index, IView child)
        {
            Control control = ToControl(child);
            PlatformView.Children.Remove(control);
            PlatformView.Children.Insert(Math.Clamp(index, 0, PlatformView.Children.Count), control);
        }

        public void Remove(IView child)
        {
            if (child?.Handler?.PlatformView is Control control)
                PlatformView.Children.Remove(control);
        }

        public void Clear() => PlatformView.Children.Clear();

        public void Update(int index, IView child)
        {
            if (index >= 0 && index < PlatformView.Children.Count)
                PlatformView.Children.RemoveAt(index);
            Insert(index, child);
        }

        public void UpdateZIndex(IView child)
        {
            if (child?.Handler?.PlatformView is Control control)
                control.ZIndex = child.ZIndex;
        }

        private Control ToControl(IView view) => (Control)view.ToPlatform(MauiContext);

        ILayout ILayoutHandler.VirtualView => VirtualView;
        object ILayoutHandler.PlatformView => PlatformView;
    }
}
