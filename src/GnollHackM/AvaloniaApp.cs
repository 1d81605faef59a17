using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Maui.Hosting;
using Avalonia.Themes.Fluent;
using GnollHackX;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Extensions.DependencyInjection;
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
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += OnUIThreadException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            GHAvaloniaEssentials.InstallEarly();
            MauiApp = CreateMauiApp();
            MauiContext = new MauiContext(MauiApp.Services);
            GHAvaloniaGamepadScroll.Register();
            GHStartupTimeline.Current.Mark(GHStartupMilestone.AppReady);

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                GHMauiApplication application = new GHMauiApplication(CreateMainPage());
                AddStyleResources(application);
                Microsoft.Maui.Controls.Window mauiWindow =
                    (Microsoft.Maui.Controls.Window)((IApplication)application).CreateWindow(new ActivationState(MauiContext));

                // The keep-alive pixel lies over the page; its pulses stay idle off Windows.
                GHAvaloniaPresentKeepAlive keepAlive = new GHAvaloniaPresentKeepAlive
                {
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                };
                Avalonia.Controls.Window window = new Avalonia.Controls.Window
                {
                    Title = WindowTitle,
                    Width = 1280,
                    Height = 800,
                    Content = new Avalonia.Controls.Panel { Children = { new MauiWindowHost(mauiWindow, MauiContext), keepAlive } },
                };
                GHAvaloniaFrameLoop.SetPresentKeepAlive(keepAlive);
                GHStartupTimeline.Current.Mark(GHStartupMilestone.MainPage);
                GHAvaloniaWindowHooks.Attach(window, mauiWindow);
                desktop.MainWindow = window;
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// The harmless IBus "Destroy" reply that Avalonia's D-Bus input method can raise is not a
        /// failure; any other exception is logged and left to its default handling.
        /// </summary>
        internal static void OnUIThreadException(object sender, Avalonia.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (GHIBusDestroyReplyFilter.IsIBusDestroyReply(e.Exception))
                e.Handled = true;
            else
                GHApp.WriteGHLog("Unhandled exception: " + e.Exception);
        }

        internal static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            if (e.Exception.InnerExceptions.All(GHIBusDestroyReplyFilter.IsIBusDestroyReply))
                e.SetObserved();
            else
                GHApp.WriteGHLog("Unobserved task exception: " + e.Exception);
        }

        internal static MauiApp CreateMauiApp()
        {
            MauiAppBuilder builder = MauiApp.CreateBuilder();
            builder.UseAvaloniaHandlers();
            builder.Services.AddSingleton<IFontRegistrar, GHAvaloniaFontRegistrar>();
            builder.ConfigureFonts(fonts => fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular"));
            GHAvaloniaPickerTheming.Register();
            builder.ConfigureMauiHandlers(handlers =>
            {
                GHCefEngine.AddWebViewHandler(handlers);
                handlers.AddHandler<SKGLView, GHAvaloniaGLViewHandler>();
            });
            MauiApp app = builder.Build();
            GHAvaloniaEssentials.InstallAfterBuilder();
            return app;
        }

        /// <summary>
        /// The colours, then the styles, which read the colours from the application as they are built.
        /// </summary>
        internal static void AddStyleResources(Microsoft.Maui.Controls.Application application)
        {
            application.Resources.MergedDictionaries.Add(new GHColorsDictionary());
            application.Resources.MergedDictionaries.Add(new __XamlGeneratedCode__.DefaultStyles());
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
