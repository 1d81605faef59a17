// Stand-in for Avalonia.Controls.Maui (not served here): registers the Avalonia handlers of the
// MAUI views that this backend shows, MAUI's dispatcher on Avalonia's UI thread, and the system
// file picker over the main window's StorageProvider.
using Avalonia.Controls.Maui.Essentials;
using Avalonia.Controls.Maui.Handlers;
using Avalonia.Controls.Maui.SkiaSharp.Views.Handlers;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui.Controls;

namespace Avalonia.Controls.Maui.Hosting
{
    public static class AvaloniaMauiAppBuilderExtensions
    {
        public static MauiAppBuilder UseAvaloniaHandlers(this MauiAppBuilder builder)
        {
            DispatcherProvider.SetCurrent(AvaloniaDispatcher.Instance);
            StorageFilePicker.Install();
            builder.ConfigureMauiHandlers(handlers =>
            {
                handlers.AddHandler<Microsoft.Maui.Controls.Layout, LayoutHandler>();
                handlers.AddHandler<Microsoft.Maui.Controls.ContentPage, ContentViewHandler>();
                handlers.AddHandler<Microsoft.Maui.Controls.ContentView, ContentViewHandler>();
                handlers.AddHandler<Microsoft.Maui.Controls.ScrollView, ScrollViewHandler>();
                handlers.AddHandler<SKGLView, SKGLViewHandler>();
                handlers.AddHandler<Microsoft.Maui.Controls.Label, LabelHandler>();
                handlers.AddHandler<Microsoft.Maui.Controls.Button, ButtonHandler>();
                handlers.AddHandler<Microsoft.Maui.Controls.Entry, EntryHandler>();
                handlers.AddHandler<Microsoft.Maui.Controls.Picker, PickerHandler>();
            });
            return builder;
        }
    }
}
