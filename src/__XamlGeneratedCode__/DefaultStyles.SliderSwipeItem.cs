/*
 * Builds MAUI styles for Slider and SwipeItem whose colour values depend on the app theme. Each
 * colour comes from a resource key that is looked up first in `__root`, then in the current
 * application's resources. The light and dark values are passed to `AppTheme`, and its result is
 * used as the setter value. The Slider style also adds a Disabled visual state with its own
 * colours.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;

namespace __XamlGeneratedCode__
{
    public partial class DefaultStyles : ResourceDictionary
    {
        private sealed partial class StyleBuilder
        {
            internal Style CreateSliderStyle()
            {
                // Searches `__root` before application resources, so a local key shadows an
                // application key of the same name. If there is no current application, only
                // `__root` is searched. A missing key throws KeyNotFoundException, which aborts
                // creation of the whole style.
                object FindStaticResource(string key)
                {
                    if (__root.TryGetValue(key, out var value))
                        return value;
                    if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                        return value;
                    throw new KeyNotFoundException("StaticResource not found for key " + key);
                }

                // Both keys are resolved up front, before `AppTheme` runs, so each key must exist
                // even though only one theme is active at a time.
                BindingBase ThemeResource(string lightKey, string darkKey)
                {
                    return AppTheme(FindStaticResource(lightKey), FindStaticResource(darkKey));
                }

                var style = new Style(typeof(Slider));

                // Styles.xaml line 289
                style.Setters.Add(new Setter { Property = Slider.MinimumTrackColorProperty, Value = ThemeResource("Primary", "White") });
                // Styles.xaml line 290
                style.Setters.Add(new Setter { Property = Slider.MaximumTrackColorProperty, Value = ThemeResource("Gray200", "Gray600") });
                // Styles.xaml line 291
                style.Setters.Add(new Setter { Property = Slider.ThumbColorProperty, Value = ThemeResource("Primary", "White") });

                // Normal has no setters, so leaving Disabled falls back to the three base setters
                // above.
                var commonStates = new VisualStateGroup { Name = "CommonStates" };
                var normalState = new VisualState { Name = "Normal" };
                commonStates.States.Add(normalState);

                // Styles.xaml lines 298-300
                var disabledState = new VisualState { Name = "Disabled" };
                // Disabled uses the same light/dark pair for the minimum track, maximum track and
                // thumb, which gives the whole control one flat colour.
                disabledState.Setters.Add(new Setter { Property = Slider.MinimumTrackColorProperty, Value = ThemeResource("Gray300", "Gray600") });
                disabledState.Setters.Add(new Setter { Property = Slider.MaximumTrackColorProperty, Value = ThemeResource("Gray300", "Gray600") });
                disabledState.Setters.Add(new Setter { Property = Slider.ThumbColorProperty, Value = ThemeResource("Gray300", "Gray600") });
                commonStates.States.Add(disabledState);

                var visualStateGroups = new VisualStateGroupList();
                visualStateGroups.Add(commonStates);
                style.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = visualStateGroups });

                return style;
            }

            internal Style CreateSwipeItemStyle()
            {
                // This is the same two-stage lookup as in the Slider style. There is no
                // ThemeResource helper here, so `AppTheme` is called directly.
                object FindStaticResource(string key)
                {
                    if (__root.TryGetValue(key, out var value))
                        return value;
                    if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                        return value;
                    throw new KeyNotFoundException("StaticResource not found for key " + key);
                }

                var style = new Style(typeof(SwipeItem));

                // Styles.xaml line 309
                style.Setters.Add(new Setter
                {
                    Property = SwipeItem.BackgroundColorProperty,
                    Value = AppTheme(FindStaticResource("White"), FindStaticResource("Black"))
                });

                return style;
            }
        }
    }
}
