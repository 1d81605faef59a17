/*
 * Adds a step to the MAUI picker handler's TextColor mapping that writes brush overrides into the
 * resource dictionary of the Avalonia ComboBox behind a picker. Register has to run before pickers
 * are mapped. After that, each mapping rewrites the drop-down, item and hover brushes and picks a
 * light or dark hover background from the text color. It then either sets or removes the
 * text-color keys, so the control's theme values come back when no color is given.
 */
using Avalonia.Controls.Maui.Handlers;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using GnollHackX;

#pragma warning disable CA1416 // Avalonia itself targets every platform the shared project does

namespace GnollHackM;

/// <summary>
/// Themes the Avalonia <c>ComboBox</c> behind MAUI pickers: drop-down background and border,
/// item foregrounds and backgrounds, and the picker's text color, through resource overrides
/// applied whenever the picker's <c>TextColor</c> is mapped.
/// </summary>
internal static class GHAvaloniaPickerTheming
{
    /// <summary>
    /// AppendToMapping runs after the handler's existing TextColor mapping, so these overrides land
    /// on top of whatever it set.
    /// </summary>
    public static void Register()
        => PickerHandler.Mapper.AppendToMapping("TextColor", MapPickerColors);

    private static void MapPickerColors(PickerHandler handler, IPicker picker)
    {
        if (handler.PlatformView is not Avalonia.Controls.ComboBox combo)
        {
            return;
        }

        var resources = combo.Resources;
        resources["ComboBoxDropDownBackground"] =
            GHAvaloniaControlTheming.ToBrush(GHApp.DarkMode ? GHColors.MsgBoxDarkModeBkgColor : GHColors.MsgBoxLightModeBkgColor);
        resources["ComboBoxDropDownBorderBrush"] = GHAvaloniaControlTheming.ToBrush(GHColors.Black);

        SetBrush(resources, GHColors.White, "ComboBoxItemForeground", "ComboBoxItemForegroundPointerOver", "ComboBoxItemForegroundPressed");
        SetBrush(resources, GHColors.LightGreen, "ComboBoxItemForegroundSelected", "ComboBoxItemForegroundSelectedPointerOver", "ComboBoxItemForegroundSelectedPressed");
        SetBrush(resources, GHColors.Gray, "ComboBoxItemForegroundDisabled", "ComboBoxItemForegroundSelectedDisabled");
        SetBrush(resources, ItemPointerOverColor, "ComboBoxItemBackgroundPointerOver");
        SetBrush(resources, ItemSelectedColor, "ComboBoxItemBackgroundSelected");
        SetBrush(resources, ItemSelectedPointerOverColor, "ComboBoxItemBackgroundSelectedPointerOver");
        SetBrush(resources, ItemPressedColor, "ComboBoxItemBackgroundPressed", "ComboBoxItemBackgroundSelectedPressed");

        var color = picker.TextColor;
        // Light text implies a dark background: white text has luminosity 1.0 > 0.5, so the
        // dark-mode background brush is used. With no text color, the app's dark-mode setting
        // decides.
        var dark = color is null ? GHApp.DarkMode : color.GetLuminosity() > 0.5f;
        SetBrush(resources, dark ? GHColors.PickerDarkModeBkgColor : GHColors.PickerLightModeBkgColor,
            "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed");
        foreach (var key in TextColorResourceKeys)
        {
            // Removing the keys, rather than writing some default brush, lets the ComboBox fall
            // back to its theme's own values once the text color is cleared.
            if (color is null)
            {
                resources.Remove(key);
            }
            else
            {
                resources[key] = GHAvaloniaControlTheming.ToBrush(color);
            }
        }
    }

    private static void SetBrush(Avalonia.Controls.IResourceDictionary resources, Color color, params string[] keys)
    {
        // One brush instance is shared by every key given in the call.
        var brush = GHAvaloniaControlTheming.ToBrush(color);
        foreach (var key in keys)
        {
            resources[key] = brush;
        }
    }

    /// <summary>
    /// White at 10%, 15%, 22% and 25% opacity, so item highlights lighten whatever drop-down
    /// background lies beneath them, growing stronger from hover to press.
    /// </summary>
    private static readonly Color ItemPointerOverColor = Color.FromRgba(1, 1, 1, 0.1);
    private static readonly Color ItemSelectedColor = Color.FromRgba(1, 1, 1, 0.15);
    private static readonly Color ItemSelectedPointerOverColor = Color.FromRgba(1, 1, 1, 0.22);
    private static readonly Color ItemPressedColor = Color.FromRgba(1, 1, 1, 0.25);

    private static readonly string[] TextColorResourceKeys =
    {
        "ComboBoxDropDownGlyphForeground",
        "ComboBoxDropDownGlyphForegroundFocused",
        "ComboBoxDropDownGlyphForegroundFocusedPressed",
        "ComboBoxForegroundFocused",
        "ComboBoxForegroundFocusedPressed",
    };
}
