// Stand-in for Avalonia.Controls.Maui (not served here): the handlers of the MAUI Label
// (TextBlock), Button (Button), Entry (TextBox) and Picker (ComboBox). They show the text,
// colours and font that the views and their styles set; a font alias is resolved through the
// app's IFontRegistrar. While a view is disabled its visual state has already put the disabled
// colours into TextColor and Background, so the handlers give the same brushes to the Fluent
// theme's disabled resources, which would otherwise paint over them.
using System.Collections.Generic;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Microsoft.Maui;

namespace Avalonia.Controls.Maui.Handlers
{
    /// <summary>Colours and fonts of the text views.</summary>
    public static class TextViewMapping
    {
        /// <summary>The foreground; also the theme's disabled foreground under <paramref name="disabledKey"/>, if given.</summary>
        public static void MapTextColor(Control control, Microsoft.Maui.Graphics.Color color, string disabledKey)
        {
            SetOrClear(control, TextElement.ForegroundProperty, ViewHandler.ToBrush(color));
            SetResource(control, disabledKey, ViewHandler.ToBrush(color));
        }

        /// <summary>The background; also the theme's disabled background under <paramref name="disabledKey"/>.</summary>
        public static void MapBackground(IViewHandler handler, IView view, string disabledKey)
        {
            ViewHandler.MapBackground(handler, view);
            SetResource((Control)handler.PlatformView, disabledKey, ViewHandler.ToBrush(view.Background));
        }

        /// <summary>
        /// Family, size, weight and slant. The family is a font alias looked up in the app's
        /// IFontRegistrar; an alias that it does not know leaves the theme's default family.
        /// </summary>
        public static void MapFont(IViewHandler handler, ITextStyle text)
        {
            Control control = (Control)handler.PlatformView;
            Font font = text.Font;
            IFontRegistrar registrar = handler.MauiContext?.Services.GetService(typeof(IFontRegistrar)) as IFontRegistrar;
            // A family that the registrar does not know is dropped here, where MAUI's own font
            // manager falls back to using the name as a system font.
            string family = string.IsNullOrEmpty(font.Family) ? null : registrar?.GetFont(font.Family);
            SetOrClear(control, TextElement.FontFamilyProperty, family == null ? null : new FontFamily(family));
            if (font.Size > 0)
                control.SetValue(TextElement.FontSizeProperty, font.Size);
            else
                control.ClearValue(TextElement.FontSizeProperty);
            control.SetValue(TextElement.FontWeightProperty, (Avalonia.Media.FontWeight)(int)font.Weight);
            control.SetValue(TextElement.FontStyleProperty, font.Slant == FontSlant.Italic ? FontStyle.Italic : font.Slant == FontSlant.Oblique ? FontStyle.Oblique : FontStyle.Normal);
        }

        private static void SetOrClear<T>(Control control, AvaloniaProperty<T> property, T value) where T : class
        {
            if (value == null)
                control.ClearValue(property);
            else
                control.SetValue(property, value);
        }

        private static void SetResource(Control control, string key, IBrush brush)
        {
            if (key == null)
                return;
            if (brush == null)
                control.Resources.Remove(key);
            else
                control.Resources[key] = brush;
        }

        internal static Thickness ToThickness(Microsoft.Maui.Thickness padding) => new Thickness(padding.Left, padding.Top, padding.Right, padding.Bottom);
    }

    public class LabelHandler : ViewHandler<ILabel, TextBlock>
    {
        /// <summary>
        /// Only these four label properties are mapped; LineBreakMode, MaxLines, text alignment,
        /// FormattedText and TextDecorations are not, unlike MAUI's LabelHandler, and the text
        /// always wraps, as for MAUI's WordWrap default, even for a label set to truncate.
        /// </summary>
        public static IPropertyMapper<ILabel, LabelHandler> Mapper = new PropertyMapper<ILabel, LabelHandler>(ViewHandler.ViewMapper)
        {
            [nameof(ILabel.Text)] = (handler, label) => handler.PlatformView.Text = label.Text,
            [nameof(ILabel.TextColor)] = (handler, label) => TextViewMapping.MapTextColor(handler.PlatformView, label.TextColor, null),
            [nameof(ILabel.Font)] = (handler, label) => TextViewMapping.MapFont(handler, label),
            [nameof(ILabel.Padding)] = (handler, label) => handler.PlatformView.Padding = TextViewMapping.ToThickness(label.Padding),
        };

        public LabelHandler() : base(Mapper)
        {
        }

        protected override TextBlock CreatePlatformView() => new TextBlock { TextWrapping = TextWrapping.Wrap };
    }

    public class ButtonHandler : ViewHandler<IButton, Button>
    {
        /// <summary>
        /// CornerRadius is the only stroke property mapped; StrokeColor, StrokeThickness and
        /// ImageSource are not, as they are in MAUI's ButtonHandler. A CornerRadius below 0, MAUI's
        /// unset value that means the platform default, sets 0 here, so square corners replace the
        /// theme's.
        /// </summary>
        public static IPropertyMapper<IButton, ButtonHandler> Mapper = new PropertyMapper<IButton, ButtonHandler>(ViewHandler.ViewMapper)
        {
            [nameof(IText.Text)] = (handler, button) => handler.PlatformView.Content = (button as IText)?.Text,
            [nameof(ITextStyle.TextColor)] = (handler, button) => TextViewMapping.MapTextColor(handler.PlatformView, (button as ITextStyle)?.TextColor, "ButtonForegroundDisabled"),
            [nameof(ITextStyle.Font)] = (handler, button) => { if (button is ITextStyle text) TextViewMapping.MapFont(handler, text); },
            [nameof(IView.Background)] = (handler, button) => TextViewMapping.MapBackground(handler, button, "ButtonBackgroundDisabled"),
            [nameof(IPadding.Padding)] = (handler, button) => handler.PlatformView.Padding = TextViewMapping.ToThickness(button.Padding),
            [nameof(IButtonStroke.CornerRadius)] = (handler, button) => handler.PlatformView.CornerRadius = button.CornerRadius < 0 ? default : new CornerRadius(button.CornerRadius),
        };

        public ButtonHandler() : base(Mapper)
        {
        }

        protected override Button CreatePlatformView() => new Button();

        protected override void ConnectHandler(Button platformView)
        {
            base.ConnectHandler(platformView);
            platformView.Click += OnClick;
        }

        protected override void DisconnectHandler(Button platformView)
        {
            platformView.Click -= OnClick;
            base.DisconnectHandler(platformView);
        }

        /// <summary>
        /// Only Clicked is raised; MAUI's platform button handlers also call Pressed and Released,
        /// so the Button's Pressed and Released events never fire here.
        /// </summary>
        private void OnClick(object sender, Interactivity.RoutedEventArgs e) => VirtualView?.Clicked();
    }

    public class EntryHandler : ViewHandler<IEntry, TextBox>
    {
        /// <summary>
        /// IsPassword, IsReadOnly, MaxLength and Keyboard are not mapped, unlike MAUI's
        /// EntryHandler, so a password entry shows its text in plain.
        /// </summary>
        public static IPropertyMapper<IEntry, EntryHandler> Mapper = new PropertyMapper<IEntry, EntryHandler>(ViewHandler.ViewMapper)
        {
            [nameof(IEntry.Text)] = (handler, entry) => { if (handler.PlatformView.Text != entry.Text) handler.PlatformView.Text = entry.Text; },
            [nameof(IEntry.TextColor)] = (handler, entry) => TextViewMapping.MapTextColor(handler.PlatformView, entry.TextColor, "TextControlForegroundDisabled"),
            [nameof(IEntry.Font)] = (handler, entry) => TextViewMapping.MapFont(handler, entry),
            [nameof(IView.Background)] = (handler, entry) => TextViewMapping.MapBackground(handler, entry, "TextControlBackgroundDisabled"),
            [nameof(IEntry.Placeholder)] = (handler, entry) => handler.PlatformView.PlaceholderText = entry.Placeholder,
            [nameof(IEntry.PlaceholderColor)] = (handler, entry) => handler.PlatformView.PlaceholderForeground = ViewHandler.ToBrush(entry.PlaceholderColor),
        };

        public EntryHandler() : base(Mapper)
        {
        }

        protected override TextBox CreatePlatformView() => new TextBox();

        protected override void ConnectHandler(TextBox platformView)
        {
            base.ConnectHandler(platformView);
            platformView.TextChanged += OnTextChanged;
            platformView.KeyDown += OnKeyDown;
        }

        protected override void DisconnectHandler(TextBox platformView)
        {
            platformView.TextChanged -= OnTextChanged;
            platformView.KeyDown -= OnKeyDown;
            base.DisconnectHandler(platformView);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (VirtualView != null && VirtualView.Text != PlatformView.Text)
                VirtualView.Text = PlatformView.Text;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                VirtualView?.Completed();
        }
    }

    public class PickerHandler : ViewHandler<IPicker, ComboBox>
    {
        public static IPropertyMapper<IPicker, PickerHandler> Mapper = new PropertyMapper<IPicker, PickerHandler>(ViewHandler.ViewMapper)
        {
            [nameof(IPicker.Items)] = MapItems,
            [nameof(IPicker.SelectedIndex)] = (handler, picker) => handler.PlatformView.SelectedIndex = picker.SelectedIndex,
            [nameof(IPicker.Title)] = (handler, picker) => handler.PlatformView.PlaceholderText = picker.Title,
            [nameof(IPicker.TitleColor)] = (handler, picker) => handler.PlatformView.PlaceholderForeground = ViewHandler.ToBrush(picker.TitleColor),
            [nameof(IPicker.TextColor)] = (handler, picker) => TextViewMapping.MapTextColor(handler.PlatformView, picker.TextColor, "ComboBoxForegroundDisabled"),
            [nameof(IPicker.Font)] = (handler, picker) => TextViewMapping.MapFont(handler, picker),
            [nameof(IView.Background)] = (handler, picker) => TextViewMapping.MapBackground(handler, picker, "ComboBoxBackgroundDisabled"),
        };

        public PickerHandler() : base(Mapper)
        {
        }

        protected override ComboBox CreatePlatformView() => new ComboBox();

        protected override void ConnectHandler(ComboBox platformView)
        {
            base.ConnectHandler(platformView);
            platformView.SelectionChanged += OnSelectionChanged;
        }

        protected override void DisconnectHandler(ComboBox platformView)
        {
            platformView.SelectionChanged -= OnSelectionChanged;
            base.DisconnectHandler(platformView);
        }

        /// <summary>The item texts, then the selection again, since a new list clears it.</summary>
        public static void MapItems(PickerHandler handler, IPicker picker)
        {
            List<string> items = new List<string>();
            for (int i = 0; i < picker.GetCount(); i++)
                items.Add(picker.GetItem(i));
            handler.PlatformView.ItemsSource = items;
            handler.PlatformView.SelectedIndex = picker.SelectedIndex;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VirtualView != null && PlatformView.ItemsSource != null && VirtualView.SelectedIndex != PlatformView.SelectedIndex)
                VirtualView.SelectedIndex = PlatformView.SelectedIndex;
        }
    }
}
