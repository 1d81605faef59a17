using System;
using System.Threading.Tasks;
using GnollHackX;
using Window = Avalonia.Controls.Window;
using WindowClosingEventArgs = Avalonia.Controls.WindowClosingEventArgs;

namespace GnollHackM
{
    /// <summary>
    /// Holds the main window and joins the per-window parts to it when it opens and closes.
    /// </summary>
    internal static class GHAvaloniaWindowHooks
    {
        public static Window MainWindow { get; private set; }

        public static Microsoft.Maui.Controls.Window MauiWindow { get; private set; }

        public static void Attach(Window window, Microsoft.Maui.Controls.Window mauiWindow)
        {
            MainWindow = window;
            MauiWindow = mauiWindow;
            mauiWindow.ModalPushing += (s, e) => GHApp.PushingModalPage = true;
            mauiWindow.ModalPushed += (s, e) => GHApp.PushingModalPage = false;
            // The gamepad operates the file dialog while one is open over the page.
            GHGamepadService.ButtonEvent += e => GHFileDialogHost.ActiveView?.HandleGamepadButton(e);
            GHGamepadService.SticksUpdated += (sticks, dt) => GHFileDialogHost.ActiveView?.UpdateGamepadSticks(sticks, dt);
            window.Opened += OnOpened;
            window.Activated += OnActivated;
            window.Closing += OnClosing;
            window.Closed += OnClosed;
        }

        private static void OnOpened(object sender, EventArgs e)
        {
            GHStartupTimeline.Current.Mark(GHStartupMilestone.Activity);
            Window window = (Window)sender;
            GHAvaloniaDeviceDisplay.Current?.OnWindowOpened(window);
            GHAvaloniaGamepad.Attach(window);
            // The focus guard's tunnel handler reads GHAvaloniaKeyboard.KeyDownRouted: the keyboard attaches first.
            GHAvaloniaKeyboard.Attach(window);
            GHAvaloniaFocusGuard.Attach(window);
            MauiWindow.ModalPushed += GHAvaloniaFocusGuard.OnModalPushed;
            MauiWindow.ModalPopped += GHAvaloniaFocusGuard.OnModalPopped;
            GHAvaloniaKeyLog.Attach(window);
            GHAvaloniaPointerLog.Attach(window);
            GHAvaloniaFrameLoop.Start(window);
            _ = CheckDesktopEntryAsync(window);
        }

        /// <summary>
        /// Run as an AppImage: the menu entry is written again if the AppImage has moved, and the
        /// program offers once to add itself to the desktop's application menu.
        /// </summary>
        private static async Task CheckDesktopEntryAsync(Window window)
        {
            GHAvaloniaDesktopEntry.RefreshIfMoved();
            if (!GHAvaloniaDesktopEntry.ShouldOffer())
                return;
            bool add = await GHAvaloniaQuestion.AskAsync(window, "GnollHack application menu",
                "Add GnollHack to the application menu of your desktop?");
            Microsoft.Maui.Storage.Preferences.Set(GHAvaloniaDesktopEntry.AskedPreferenceKey, true);
            if (add && !GHAvaloniaDesktopEntry.Install())
                Console.Error.WriteLine("GnollHack: the application menu entry could not be written");
        }

        private static void OnActivated(object sender, EventArgs e)
        {
            GHStartupTimeline.Current.Mark(GHStartupMilestone.Focused);
        }

        private static void OnClosing(object sender, WindowClosingEventArgs e)
        {
            GHAvaloniaShutdown.SaveGameBeforeExit();
            GHCefRuntime.CloseAllBrowsersIfInitialized();
        }

        private static void OnClosed(object sender, EventArgs e)
        {
            Window window = (Window)sender;
            // The frame loop stops before the gamepad that it polls detaches; the rest detach in the reverse order of OnOpened.
            GHAvaloniaFrameLoop.Stop();
            GHAvaloniaPointerLog.Detach(window);
            GHAvaloniaKeyLog.Detach(window);
            MauiWindow.ModalPushed -= GHAvaloniaFocusGuard.OnModalPushed;
            MauiWindow.ModalPopped -= GHAvaloniaFocusGuard.OnModalPopped;
            GHAvaloniaFocusGuard.Detach(window);
            GHAvaloniaKeyboard.Detach(window);
            GHAvaloniaGamepad.Detach(window);
            window.Opened -= OnOpened;
            window.Activated -= OnActivated;
            window.Closing -= OnClosing;
            window.Closed -= OnClosed;
        }
    }
}
