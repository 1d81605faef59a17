/*
 * Builds default Style objects for RadioButton and RefreshView, each returned to the caller for
 * use in a ResourceDictionary. Each method creates a style for one control type, adds property
 * setters and returns it. Neither method keeps state between calls, so every call yields a new
 * Style. Color values come from pairs of resources looked up by key and combined through AppTheme.
 */
#pragma warning disable 1591

using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace __XamlGeneratedCode__
{
    public partial class DefaultStyles : global::Microsoft.Maui.Controls.ResourceDictionary {

        private sealed partial class StyleBuilder {

            internal Style CreateRadioButtonStyle() {
                var radioButtonStyle = new Style(typeof(RadioButton));
                radioButtonStyle.Setters.Add(new Setter {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = Colors.Transparent
                });
                radioButtonStyle.Setters.Add(new Setter {
                    Property = RadioButton.TextColorProperty,
                    Value = AppTheme(FindResource("Black"), FindResource("White"))
                });
                radioButtonStyle.Setters.Add(new Setter {
                    Property = RadioButton.FontFamilyProperty,
                    Value = "OpenSansRegular"
                });
                // Font size, minimum height and minimum width are given as double literals because
                // these bindable properties are of type double.
                radioButtonStyle.Setters.Add(new Setter {
                    Property = RadioButton.FontSizeProperty,
                    Value = 14d
                });
                // Minimum height and width requests of 44 keep the radio button at least 44 by 44
                // units even with short text.
                radioButtonStyle.Setters.Add(new Setter {
                    Property = VisualElement.MinimumHeightRequestProperty,
                    Value = 44d
                });
                radioButtonStyle.Setters.Add(new Setter {
                    Property = VisualElement.MinimumWidthRequestProperty,
                    Value = 44d
                });

                // Normal has no setters, so the style's base setters stay in effect in that state.
                // Disabled overrides only the text color.
                var normalState = new VisualState {
                    Name = "Normal"};
                var disabledState = new VisualState {
                    Name = "Disabled"};
                disabledState.Setters.Add(new Setter {
                    Property = RadioButton.TextColorProperty,
                    Value = AppTheme(FindResource("Gray300"), FindResource("Gray600"))
                });

                // The group and state names must match the names the VisualStateManager uses, or
                // these states are never entered.
                var commonStates = new VisualStateGroup {
                    Name = "CommonStates"};
                commonStates.States.Add(normalState);
                commonStates.States.Add(disabledState);

                var visualStateGroups = new VisualStateGroupList();
                visualStateGroups.Add(commonStates);

                // Setting the group list through a style setter gives every RadioButton that uses
                // this style these visual states.
                radioButtonStyle.Setters.Add(new Setter {
                    Property = VisualStateManager.VisualStateGroupsProperty,
                    Value = visualStateGroups
                });
                return radioButtonStyle;
            }

            /// <summary>
            /// This style sets only the refresh indicator color, built from two resources passed to
            /// AppTheme.
            /// </summary>
            internal Style CreateRefreshViewStyle() {
                var refreshViewStyle = new Style(typeof(RefreshView));
                refreshViewStyle.Setters.Add(new Setter {
                    Property = RefreshView.RefreshColorProperty,
                    Value = AppTheme(FindResource("Gray900"), FindResource("Gray200"))
                });
                return refreshViewStyle;
            }
        }
    }
}
