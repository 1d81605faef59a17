// Stand-in for Avalonia.Controls.Maui (not served here): shows a MAUI Window's page, with its
// modal pages on top, inside an Avalonia window.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;

namespace Avalonia.Controls.Maui.Hosting
{
    public class MauiWindowHost : Grid
    {
        private readonly IMauiContext _context;

        public MauiWindowHost(Microsoft.Maui.Controls.Window window, IMauiContext context)
        {
            MauiWindow = window;
            _context = context;
            window.ModalPushed += (sender, e) => Children.Add(ToControl(e.Modal));
            window.ModalPopped += (sender, e) => Children.Remove(e.Modal.Handler?.PlatformView as Control);
            window.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Microsoft.Maui.Controls.Window.Page))
                    ShowPage();
            };
            ShowPage();
        }

        public Microsoft.Maui.Controls.Window MauiWindow { get; }

        private void ShowPage()
        {
            Children.Clear();
            if (MauiWindow.Page != null)
                Children.Add(ToControl(MauiWindow.Page));
            foreach (Microsoft.Maui.Controls.Page modal in MauiWindow.Navigation.ModalStack)
                Children.Add(ToControl(modal));
        }

        private Control ToControl(IView view) => (Control)view.ToPlatform(_context);
    }
}
