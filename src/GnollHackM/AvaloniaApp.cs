using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Maui.Hosting;
using Avalonia.Themes.Fluent;
using GnollHackX;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui.Controls;

namespace GnollHackM
{
    /// <summary>
    /// The Avalonia application: installs the platform services, builds the MAUI app with the
    /// program's handlers, and shows the MAUI window's page in the Avalonia main window.
    /// </summary>
    internal sealed class AvaloniaApp : Avalonia.Application
    {
        private const string WindowTitle = "GnollHack";

        public static MauiApp MauiApp { get; private set; }
        public static IMauiContext MauiContext { get; private set; }

        public override void Initialize()
        {
            GHStartupTimeline.Current.Mark(GHStartupMilestone.AppCreate);
            Styles.Add(new FluentTheme());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            GHStartupTimeline.Current.Mark(GHStartupMilestone.AppInit);
            MauiApp = CreateMauiApp();
            MauiContext = new MauiContext(MauiApp.Services);
            GHStartupTimeline.Current.Mark(GHStartupMilestone.AppReady);

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                GHMauiApplication application = new GHMauiApplication(CreateMainPage());
                Microsoft.Maui.Controls.Window mauiWindow =
                    (Microsoft.Maui.Controls.Window)((IApplication)application).CreateWindow(new ActivationState(MauiContext));

                Avalonia.Controls.Window window = new Avalonia.Controls.Window
                {
                    Title = WindowTitle,
                    Width = 1280,
                    Height = 800,
                    Content = new MauiWindowHost(mauiWindow, MauiContext),
                };
                GHStartupTimeline.Current.Mark(GHStartupMilestone.MainPage);
                GHAvaloniaWindowHooks.Attach(window, mauiWindow);
                desktop.MainWindow = window;
            }

            base.OnFrameworkInitializationCompleted();
        }

        private static MauiApp CreateMauiApp()
        {
            MauiAppBuilder builder = MauiApp.CreateBuilder();
            builder.UseAvaloniaHandlers();
            builder.ConfigureMauiHandlers(handlers =>
            {
                GHCefEngine.AddWebViewHandler(handlers);
                handlers.AddHandler<SKGLView, GHAvaloniaGLViewHandler>();
            });
            return builder.Build();
        }

        /// <summary>
        /// The main page: a root Grid, into which dialogs are put, holding the game canvas.
        /// </summary>
        private static ContentPage CreateMainPage()
        {
            SKGLView canvas = new SKGLView();
            GHApp.SetMainCanvas(canvas);
            return new ContentPage
            {
                Content = new Grid
                {
                    Children = { canvas },
                },
            };
        }

        /// <summary>The MAUI application, whose one window shows the main page.</summary>
        private sealed class GHMauiApplication : Microsoft.Maui.Controls.Application
        {
            private readonly Page _mainPage;

            public GHMauiApplication(Page mainPage)
            {
                _mainPage = mainPage;
            }

            protected override Microsoft.Maui.Controls.Window CreateWindow(IActivationState activationState)
            {
                return new Microsoft.Maui.Controls.Window(_mainPage);
            }
        }
    }
}
