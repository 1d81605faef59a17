/*
 * Builds the default Entry and Label styles in code. Each factory method creates a Style for its
 * control type, adds setters for text color, background, font and size, and returns it. Color
 * values are fetched by resource key through LookUpStaticResource and passed in light-then-dark
 * pairs to AppTheme. The Entry style also gets a CommonStates visual state group, so disabled
 * entries switch to a muted text color.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace __XamlGeneratedCode__;

public partial class DefaultStyles : Microsoft.Maui.Controls.ResourceDictionary
{
	private sealed partial class StyleBuilder
	{
		internal Style CreateEntryStyle()
		{
			Style style = new Style(typeof(Entry));

			// Lookups throw when a key is missing, so every color key used here must exist in one
			// of the searched dictionaries.
			object textLight = LookUpStaticResource("Black");
			object textDark = LookUpStaticResource("White");
			style.Setters.Add(new Setter
			{
				Property = Entry.TextColorProperty,
				Value = AppTheme(textLight, textDark)
			});
			style.Setters.Add(new Setter
			{
				Property = VisualElement.BackgroundColorProperty,
				Value = Colors.Transparent
			});
			style.Setters.Add(new Setter
			{
				Property = Entry.FontFamilyProperty,
				Value = "OpenSansRegular"
			});
			style.Setters.Add(new Setter
			{
				Property = Entry.FontSizeProperty,
				Value = 14.0
			});

			object placeholderLight = LookUpStaticResource("Gray200");
			object placeholderDark = LookUpStaticResource("Gray500");
			style.Setters.Add(new Setter
			{
				Property = Entry.PlaceholderColorProperty,
				Value = AppTheme(placeholderLight, placeholderDark)
			});
			style.Setters.Add(new Setter
			{
				Property = VisualElement.MinimumHeightRequestProperty,
				Value = 44.0
			});
			style.Setters.Add(new Setter
			{
				Property = VisualElement.MinimumWidthRequestProperty,
				Value = 44.0
			});

			VisualStateGroup commonStates = new VisualStateGroup { Name = "CommonStates" };
			// Normal has no setters, so leaving Disabled falls back to the style's base text
			// color.
			VisualState normalState = new VisualState { Name = "Normal" };
			commonStates.States.Add(normalState);

			VisualState disabledState = new VisualState { Name = "Disabled" };
			object disabledLight = LookUpStaticResource("Gray300");
			object disabledDark = LookUpStaticResource("Gray600");
			disabledState.Setters.Add(new Setter
			{
				Property = Entry.TextColorProperty,
				Value = AppTheme(disabledLight, disabledDark)
			});
			commonStates.States.Add(disabledState);

			VisualStateGroupList stateGroups = new VisualStateGroupList();
			stateGroups.Add(commonStates);
			// Attaching the groups through a setter applies the Disabled behavior to every Entry
			// using this style.
			style.Setters.Add(new Setter
			{
				Property = VisualStateManager.VisualStateGroupsProperty,
				Value = stateGroups
			});
			return style;
		}

		internal Style CreateLabelStyle()
		{
			Style style = new Style(typeof(Label));

			object textLight = LookUpStaticResource("Gray900");
			object textDark = LookUpStaticResource("White");
			style.Setters.Add(new Setter
			{
				Property = Label.TextColorProperty,
				Value = AppTheme(textLight, textDark)
			});
			style.Setters.Add(new Setter
			{
				Property = VisualElement.BackgroundColorProperty,
				Value = Colors.Transparent
			});
			style.Setters.Add(new Setter
			{
				Property = Label.FontFamilyProperty,
				Value = "OpenSansRegular"
			});
			style.Setters.Add(new Setter
			{
				Property = Label.FontSizeProperty,
				Value = 14.0
			});
			return style;
		}

		/// <summary>
		/// A key found in the root dictionary takes precedence over the same key in application
		/// resources. A key found in neither throws KeyNotFoundException.
		/// </summary>
		private object LookUpStaticResource(string key)
		{
			object value;
			if (__root != null && __root.TryGetValue(key, out value))
				return value;

			// When Application.Current is null, this lookup is skipped and the method throws.
			ResourceDictionary appResources = Application.Current?.Resources;
			if (appResources != null && appResources.TryGetValue(key, out value))
				return value;

			throw new KeyNotFoundException($"StaticResource not found for key {key}");
		}
	}
}
