/*
 * Builds the style that colors Shell and any type derived from it, such as its title, disabled,
 * unselected and tab bar colors. Build adds one setter per property, and each color is found by
 * key through Resource, first in the dictionary given to the constructor and then in the running
 * application's resources. Most colors are a light key and a dark key passed together to AppTheme,
 * while the foreground color is chosen by device platform. A key found in neither place throws
 * KeyNotFoundException while Build runs.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace __XamlGeneratedCode__ {
    public partial class DefaultStyles : global::Microsoft.Maui.Controls.ResourceDictionary {
        private sealed class ShellStyleBuilder {
            /// <summary>
            /// May be null; Resource then goes straight to the application's resources.
            /// </summary>
            private readonly ResourceDictionary resources;

            internal ShellStyleBuilder(ResourceDictionary resources) {
                this.resources = resources;
            }

            internal Style Build() {
                var style = new Style(typeof(Shell)) {
                    ApplyToDerivedTypes = true
                };
                style.Setters.Add(new Setter() {
                    Property = Shell.BackgroundColorProperty,
                    Value = ThemeValue("Primary", "Gray950")
                });
                // Not theme-dependent: it is resolved once when Build runs, to Primary on WinUI
                // and to White on other platforms.
                style.Setters.Add(new Setter() {
                    Property = Shell.ForegroundColorProperty,
                    Value = DeviceInfo.Platform == DevicePlatform.WinUI ? Resource("Primary") : Resource("White")
                });
                style.Setters.Add(new Setter() {
                    Property = Shell.TitleColorProperty,
                    Value = ThemeValue("White", "White")
                });
                style.Setters.Add(new Setter() {
                    Property = Shell.DisabledColorProperty,
                    Value = ThemeValue("Gray200", "Gray950")
                });
                style.Setters.Add(new Setter() {
                    Property = Shell.UnselectedColorProperty,
                    Value = ThemeValue("Gray200", "Gray200")
                });
                // A plain boolean, so it needs no resource lookup.
                style.Setters.Add(new Setter() {
                    Property = Shell.NavBarHasShadowProperty,
                    Value = false
                });
                style.Setters.Add(new Setter() {
                    Property = Shell.TabBarBackgroundColorProperty,
                    Value = ThemeValue("White", "Black")
                });
                style.Setters.Add(new Setter() {
                    Property = Shell.TabBarForegroundColorProperty,
                    Value = ThemeValue("Primary", "White")
                });
                style.Setters.Add(new Setter() {
                    Property = Shell.TabBarTitleColorProperty,
                    Value = ThemeValue("Primary", "White")
                });
                style.Setters.Add(new Setter() {
                    Property = Shell.TabBarUnselectedColorProperty,
                    Value = ThemeValue("Gray900", "Gray200")
                });
                return style;
            }

            /// <summary>
            /// Both keys are resolved right away, so a missing dark key throws even for an app that
            /// only ever shows the light theme.
            /// </summary>
            private BindingBase ThemeValue(string lightKey, string darkKey) {
                return AppTheme(Resource(lightKey), Resource(darkKey));
            }

            /// <summary>
            /// The local dictionary is searched first, so a key defined there hides the same key in
            /// the application's resources.
            /// </summary>
            private object Resource(string key) {
                if (resources != null && resources.TryGetValue(key, out var value))
                    return value;
                var appResources = Application.Current?.Resources;
                if (appResources != null && appResources.TryGetValue(key, out value))
                    return value;
                // Also reached when resources is null and Application.Current is null.
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
