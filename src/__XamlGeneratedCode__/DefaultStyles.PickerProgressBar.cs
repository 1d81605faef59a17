/*
 * Builds the default Style objects for Picker and ProgressBar controls, each with base setters
 * plus a CommonStates visual state group that recolours the control when disabled. Every themed
 * colour goes through ThemeBinding, which looks up two resource keys and hands both values to
 * AppTheme. FindResource checks __root first and then the current application's resources, so a
 * key found in both resolves from __root. Lookups happen while the style is being built, so a
 * missing key makes the Create method throw before any style is returned.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace __XamlGeneratedCode__
{
    public partial class DefaultStyles : ResourceDictionary
    {
        private sealed partial class StyleBuilder
        {
            internal Style CreatePickerStyle()
            {
                Style style = new Style(typeof(Picker));
                style.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = ThemeBinding("Gray900", "White") });
                style.Setters.Add(new Setter { Property = Picker.TitleColorProperty, Value = ThemeBinding("Gray900", "Gray200") });
                style.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
                style.Setters.Add(new Setter { Property = Picker.FontFamilyProperty, Value = "OpenSansRegular" });
                style.Setters.Add(new Setter { Property = Picker.FontSizeProperty, Value = 14d });
                style.Setters.Add(new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 44d });
                style.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 44d });

                // The empty Normal state sits beside Disabled so that leaving Disabled has a state
                // to return to, and the control falls back to the style-level setters above.
                VisualStateGroup commonStates = new VisualStateGroup { Name = "CommonStates" };
                commonStates.States.Add(new VisualState { Name = "Normal" });

                VisualState disabledState = new VisualState { Name = "Disabled" };
                disabledState.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = ThemeBinding("Gray300", "Gray600") });
                disabledState.Setters.Add(new Setter { Property = Picker.TitleColorProperty, Value = ThemeBinding("Gray300", "Gray600") });
                commonStates.States.Add(disabledState);

                VisualStateGroupList stateGroups = new VisualStateGroupList();
                stateGroups.Add(commonStates);
                // The state group list is attached through a setter, so each control given this
                // style picks up the Normal and Disabled states.
                style.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = stateGroups });
                return style;
            }

            internal Style CreateProgressBarStyle()
            {
                Style style = new Style(typeof(ProgressBar));
                style.Setters.Add(new Setter { Property = ProgressBar.ProgressColorProperty, Value = ThemeBinding("Primary", "White") });

                VisualStateGroup commonStates = new VisualStateGroup { Name = "CommonStates" };
                commonStates.States.Add(new VisualState { Name = "Normal" });

                VisualState disabledState = new VisualState { Name = "Disabled" };
                // When disabled, only the progress colour changes, and it uses the same
                // Gray300/Gray600 pair as the disabled Picker text.
                disabledState.Setters.Add(new Setter { Property = ProgressBar.ProgressColorProperty, Value = ThemeBinding("Gray300", "Gray600") });
                commonStates.States.Add(disabledState);

                VisualStateGroupList stateGroups = new VisualStateGroupList();
                stateGroups.Add(commonStates);
                style.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = stateGroups });
                return style;
            }

            private BindingBase ThemeBinding(string lightKey, string darkKey)
            {
                // Both keys are resolved right away. For example, ThemeBinding("Primary", "White")
                // fetches both resources first and passes the two values to AppTheme in
                // light-then-dark order.
                return AppTheme(FindResource(lightKey), FindResource(darkKey));
            }

            private object FindResource(string key)
            {
                if (__root != null && __root.TryGetValue(key, out object value))
                    return value;
                // Application.Current may be null, and the null-conditional check skips this
                // lookup rather than throwing NullReferenceException.
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                // The exception carries the key so the failing lookup can be identified.
                throw new KeyNotFoundException("StaticResource not found for key " + key);
            }
        }
    }
}
