/*
 * Builds the default Button and CheckBox styles in code. Each builder creates a Style for its
 * control type and adds fixed setters for font, padding and a 44 by 44 minimum size. It then
 * attaches a CommonStates visual state group whose Disabled state swaps the colours.
 * Theme-dependent colours come from ThemeValue, which resolves a light key and a dark key through
 * StaticResource before passing both to AppTheme. StaticResource searches rootObject first and
 * then the current application's resources, so a key defined in both takes rootObject's value.
 */
namespace __XamlGeneratedCode__ {
	public partial class DefaultStyles : global::Microsoft.Maui.Controls.ResourceDictionary
	{
		private sealed partial class StyleBuilder
		{
			/// <summary>
			/// Returns a new Style on each call, and every ThemeValue lookup runs now, so a missing
			/// colour key throws from here rather than later.
			/// </summary>
			internal Microsoft.Maui.Controls.Style CreateButtonStyle()
			{
				var style = new Microsoft.Maui.Controls.Style(typeof(Microsoft.Maui.Controls.Button));
				// Text is White on a Primary background in the light theme and the reverse in the
				// dark theme, so the pair stays inverted in both.
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.Button.TextColorProperty, Value = ThemeValue("White", "Primary", 27, 38) });
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, Value = ThemeValue("Primary", "White", 28, 44) });
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.Button.FontFamilyProperty, Value = "OpenSansRegular" });
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.Button.FontSizeProperty, Value = 14D });
				// CornerRadius takes an int, so 8 has no D suffix, while the size and padding
				// values are double literals.
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.Button.CornerRadiusProperty, Value = 8 });
				// Thickness(14, 10) gives 14 on the left and right and 10 on the top and bottom.
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.Button.PaddingProperty, Value = new Microsoft.Maui.Thickness(14D, 10D) });
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.VisualElement.MinimumHeightRequestProperty, Value = 44D });
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.VisualElement.MinimumWidthRequestProperty, Value = 44D });

				// The empty Normal state gives the state manager somewhere to move when the
				// control is enabled again, which drops the Disabled setters and restores the base
				// values above.
				var commonStates = new Microsoft.Maui.Controls.VisualStateGroup { Name = "CommonStates" };
				commonStates.States.Add(new Microsoft.Maui.Controls.VisualState { Name = "Normal" });
				var disabled = new Microsoft.Maui.Controls.VisualState { Name = "Disabled" };
				disabled.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.Button.TextColorProperty, Value = ThemeValue("Gray950", "Gray200", 41, 58) });
				disabled.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, Value = ThemeValue("Gray200", "Gray600", 42, 64) });
				commonStates.States.Add(disabled);
				var visualStateGroups = new Microsoft.Maui.Controls.VisualStateGroupList();
				visualStateGroups.Add(commonStates);
				// The state group is attached through an ordinary setter, so every control using
				// this style gets its own Disabled colours.
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.VisualStateManager.VisualStateGroupsProperty, Value = visualStateGroups });
				return style;
			}

			internal Microsoft.Maui.Controls.Style CreateCheckBoxStyle()
			{
				// Follows the same pattern as the button style but sets only the tick colour and
				// the minimum size.
				var style = new Microsoft.Maui.Controls.Style(typeof(Microsoft.Maui.Controls.CheckBox));
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.CheckBox.ColorProperty, Value = ThemeValue("Primary", "White", 51, 34) });
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.VisualElement.MinimumHeightRequestProperty, Value = 44D });
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.VisualElement.MinimumWidthRequestProperty, Value = 44D });

				var commonStates = new Microsoft.Maui.Controls.VisualStateGroup { Name = "CommonStates" };
				commonStates.States.Add(new Microsoft.Maui.Controls.VisualState { Name = "Normal" });
				var disabled = new Microsoft.Maui.Controls.VisualState { Name = "Disabled" };
				disabled.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.CheckBox.ColorProperty, Value = ThemeValue("Gray300", "Gray600", 60, 54) });
				commonStates.States.Add(disabled);
				var visualStateGroups = new Microsoft.Maui.Controls.VisualStateGroupList();
				visualStateGroups.Add(commonStates);
				style.Setters.Add(new Microsoft.Maui.Controls.Setter { Property = Microsoft.Maui.Controls.VisualStateManager.VisualStateGroupsProperty, Value = visualStateGroups });
				return style;
			}

			/// <summary>
			/// Both keys are resolved before AppTheme is called, so a missing dark key fails even
			/// while the light theme is active. Both lookups share one line and position, so the
			/// error points at the same place for either key.
			/// </summary>
			private Microsoft.Maui.Controls.BindingBase ThemeValue(string lightKey, string darkKey, int line, int position)
			{
				return AppTheme(StaticResource(lightKey, line, position), StaticResource(darkKey, line, position));
			}

			/// <summary>
			/// Looks the key up first in rootObject, then in the application's resources, and throws if
			/// neither has it, so a missing colour name fails while the style is built rather than
			/// when it is drawn.
			/// </summary>
			private object StaticResource(string key, int line, int position)
			{
				// When rootObject is null, only the application resources are searched.
				if (rootObject != null && rootObject.TryGetValue(key, out var value))
					return value;
				var application = Microsoft.Maui.Controls.Application.Current;
				if (application != null && application.Resources.TryGetValue(key, out value))
					return value;
				// The line and position reach the exception as XmlLineInfo so that it locates the
				// failing reference.
				throw new Microsoft.Maui.Controls.Xaml.XamlParseException($"StaticResource not found for key {key}", new Microsoft.Maui.Controls.Xaml.XmlLineInfo(line, position));
			}
		}
	}
}
