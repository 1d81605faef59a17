using System;
using System.Threading.Tasks;
using GnollHackX;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GnollHackM
{
    /// <summary>
    /// A page that shows message popups (MessagePopupView) in its root grid, above the dialogs there.
    /// </summary>
    public interface IMessagePopupPage
    {
        Grid MessagePopupRoot { get; }
    }

    /// <summary>
    /// A message with one button, laid over a page's root grid as its topmost child. File dialogs are
    /// put below it (GHFileDialogHost).
    /// </summary>
    public sealed class MessagePopupView : ContentView
    {
        private readonly TaskCompletionSource<bool> _closed =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public MessagePopupView(string title, string message, string buttonText)
        {
            BackgroundColor = Color.FromRgba(0, 0, 0, 0.5);
            Button button = new Button { Text = buttonText, HorizontalOptions = LayoutOptions.Center };
            button.Clicked += (s, e) => Dismiss();
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(24),
                WidthRequest = 480,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = GHApp.DarkMode ? GHColors.MsgBoxDarkModeBkgColor : GHColors.MsgBoxLightModeBkgColor,
                Children =
                {
                    new Label { Text = title, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = GHApp.DarkMode ? GHColors.White : GHColors.Black },
                    new Label { Text = message, TextColor = GHApp.DarkMode ? GHColors.White : GHColors.Black },
                    button,
                },
            };
        }

        /// <summary>Completes when the popup is dismissed.</summary>
        public Task Closed => _closed.Task;

        public void Dismiss()
        {
            if (Parent is Grid root)
                root.Children.Remove(this);
            GHApp.DisconnectIViewHandlers(this);
            _closed.TrySetResult(true);
        }

        /// <summary>Shows the popup over the whole grid, above its other children.</summary>
        public static Task ShowAsync(Grid root, string title, string message, string buttonText)
        {
            MessagePopupView popup = new MessagePopupView(title, message, buttonText);
            Grid.SetRowSpan(popup, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(popup, Math.Max(1, root.ColumnDefinitions.Count));
            root.Children.Add(popup);
            return popup.Closed;
        }
    }
}
