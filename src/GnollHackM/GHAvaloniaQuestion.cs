/*
 * Shows a yes/no question in a modal Avalonia window over an owner window. The returned task
 * completes with the answer once the window closes. Each button closes the window with its own
 * result, and that result becomes the task's value.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace GnollHackM
{
    /// <summary>
    /// A yes/no question in a small dialog over the main window.
    /// </summary>
    internal static class GHAvaloniaQuestion
    {
        public static Task<bool> AskAsync(Window owner, string title, string question)
        {
            // The window sizes itself to the wrapped text and the buttons, cannot be resized, and
            // opens centred on the owner.
            Window dialog = new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // IsDefault lets Enter answer yes, and IsCancel lets Escape answer no.
            Button yes = new Button { Content = "Yes", IsDefault = true };
            Button no = new Button { Content = "No", IsCancel = true };
            // Close(result) supplies the bool that ShowDialog<bool> completes with.
            yes.Click += (sender, e) => dialog.Close(true);
            no.Click += (sender, e) => dialog.Close(false);
            dialog.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = question, MaxWidth = 420, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { yes, no } },
                },
            };
            // Closing the dialog without an answer counts as no.
            return dialog.ShowDialog<bool>(owner);
        }
    }
}
