/*
 * Builds a MAUI Application for each theme with the program's style resources merged in. It then
 * converts MAUI controls to Avalonia controls through a MauiContext on the program's built
 * services, and checks the colours, sizes and fonts those controls end up with. Each test body
 * runs on Avalonia's UI thread through GamepadTestUi.Run. MAUI resource colours are turned into
 * Avalonia colours before comparing.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls.Documents;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Xunit;

namespace GnollHackM.Tests
{
    /// <summary>
    /// The MAUI app as the program builds it, with the colours and styles merged as the start does.
    /// One class: MAUI's Application.Current is one for the process.
    /// </summary>
    [Collection("GHGamepadService")]
    public class StyleTests
    {

        private static Microsoft.Maui.Controls.Application NewApplication(AppTheme theme)
        {
            Microsoft.Maui.Controls.Application application = new Microsoft.Maui.Controls.Application { UserAppTheme = theme };
            // Without this merge, Resource below finds none of the colour keys.
            AvaloniaApp.AddStyleResources(application);
            return application;
        }

        private static Color Resource(string key)
        {
            // A missing key fails with the key as the message, before the cast to Color.
            Assert.True(Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(key, out object value), key);
            return (Color)value;
        }

        private static Avalonia.Media.Color Foreground(Avalonia.Controls.Control control)
            => ((Avalonia.Media.ISolidColorBrush)control.GetValue(TextElement.ForegroundProperty)).Color;

        private static Avalonia.Media.Color ToAvalonia(Color color)
        {
            // FromArgb takes the alpha byte first, so the channels are reordered here.
            color.ToRgba(out byte r, out byte g, out byte b, out byte a);
            return Avalonia.Media.Color.FromArgb(a, r, g, b);
        }

        [Fact]
        public void ButtonLabelAndEntryOnAPageShowTheirStyles()
        {
            GamepadTestUi.Run(() =>
            {
                foreach (AppTheme theme in new[] { AppTheme.Light, AppTheme.Dark })
                {
                    NewApplication(theme);
                    Button button = new Button { Text = "Go" };
                    Label label = new Label { Text = "Name" };
                    Entry entry = new Entry();
                    Picker picker = new Picker { ItemsSource = new[] { "One", "Two" }, SelectedIndex = 1 };
                    // The controls sit in a page that is the application's main page before
                    // ToPlatform converts them.
                    ContentPage page = new ContentPage { Content = new VerticalStackLayout { button, label, entry, picker } };
                    Microsoft.Maui.Controls.Application.Current.MainPage = page;
                    MauiContext context = new MauiContext(ProgramMauiApp.Built.Services);
                    // Each cast checks the Avalonia control type the program's handlers make:
                    // Button, TextBlock, TextBox and ComboBox.
                    Avalonia.Controls.Button shownButton = (Avalonia.Controls.Button)button.ToPlatform(context);
                    Avalonia.Controls.TextBlock shownLabel = (Avalonia.Controls.TextBlock)label.ToPlatform(context);
                    Avalonia.Controls.TextBox shownEntry = (Avalonia.Controls.TextBox)entry.ToPlatform(context);
                    Avalonia.Controls.ComboBox shownPicker = (Avalonia.Controls.ComboBox)picker.ToPlatform(context);

                    bool dark = theme == AppTheme.Dark;
                    // In the dark theme the entry and picker text are both White; in the light
                    // theme they are Black and Gray900.
                    Assert.Equal(ToAvalonia(Resource(dark ? "White" : "Black")), Foreground(shownEntry));
                    Assert.Equal(ToAvalonia(Resource(dark ? "White" : "Gray900")), Foreground(shownPicker));
                    Assert.Equal(1, shownPicker.SelectedIndex);
                    // The picker theming that the program registers adds the drop-down's brushes.
                    Assert.True(shownPicker.Resources.ContainsKey("ComboBoxDropDownBorderBrush"));
                    Assert.Equal(14, shownLabel.FontSize);
                    Assert.Equal(14, shownEntry.FontSize);
                    Assert.Equal(new Avalonia.Thickness(14, 10), shownButton.Padding);
                    // Measured without limits, the button must be at least 44 high and the entry
                    // at least 44 wide.
                    Assert.True(button.Handler.GetDesiredSize(double.PositiveInfinity, double.PositiveInfinity).Height >= 44);
                    Assert.True(entry.Handler.GetDesiredSize(double.PositiveInfinity, double.PositiveInfinity).Width >= 44);

                    // The Disabled visual state gives its colours, which the theme's disabled look takes too.
                    button.IsEnabled = false;
                    Assert.False(shownButton.IsEnabled);
                    // After disabling, the Avalonia button follows and its foreground becomes
                    // Gray200 in the dark theme and Gray950 in the light one.
                    Assert.Equal(ToAvalonia(Resource(dark ? "Gray200" : "Gray950")), Foreground(shownButton));
                }
            });
        }

        [Fact]
        public void AFontRegisteredThroughTheRegistrarResolves()
        {
            GamepadTestUi.Run(() =>
            {
                IFontRegistrar registrar = (IFontRegistrar)ProgramMauiApp.Built.Services.GetService(typeof(IFontRegistrar));
                Assert.IsType<GHAvaloniaFontRegistrar>(registrar);
                // The registrar maps the alias OpenSansRegular to a font resource name, and an
                // unknown alias to null.
                Assert.Equal("fonts:GnollHack#Open Sans", registrar.GetFont("OpenSansRegular"));
                Assert.Null(registrar.GetFont("NoSuchFont"));

                NewApplication(AppTheme.Light);
                Label label = new Label { Text = "Name" };
                Microsoft.Maui.Controls.Application.Current.MainPage = new ContentPage { Content = label };
                Avalonia.Controls.TextBlock shown = (Avalonia.Controls.TextBlock)label.ToPlatform(new MauiContext(ProgramMauiApp.Built.Services));
                // The label sets no font itself, yet its TextBlock gets the Open Sans family.
                Assert.Equal("Open Sans", shown.FontFamily.Name);
            });
        }
    }
}
