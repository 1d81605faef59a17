/*
 * Builds the default DatePicker and Editor styles in code. Each style combines fixed setters (a
 * transparent background, OpenSansRegular at size 14, and a minimum width and height of 44) with
 * colours that depend on the theme. CreateThemeBinding looks up a light and a dark resource key
 * through ProvideStaticResource and combines them with AppTheme. CreateCommonStatesSetter adds a
 * CommonStates group whose Disabled state changes the text colour. Every lookup receives the chain
 * of parent objects, from the extension up to __root, so the static-resource extension can see
 * which object its value will be assigned to.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Graphics;

namespace __XamlGeneratedCode__
{
    public partial class DefaultStyles : ResourceDictionary
    {
        private sealed partial class StyleBuilder
        {
            internal Style CreateDatePickerStyle()
            {
                Style style = new Style(typeof(DatePicker));

                Setter textColorSetter = new Setter { Property = DatePicker.TextColorProperty };
                // The setter is created before its value so that it can appear in the parents
                // array. The last two numbers are a line and column that are attached to the
                // lookup as its source position.
                textColorSetter.Value = CreateThemeBinding("Gray900", "White",
                    new object[] { textColorSetter, style, __root }, new NameScope(), 69, 38);
                style.Setters.Add(textColorSetter);

                style.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
                style.Setters.Add(new Setter { Property = DatePicker.FontFamilyProperty, Value = "OpenSansRegular" });
                style.Setters.Add(new Setter { Property = DatePicker.FontSizeProperty, Value = 14d });
                style.Setters.Add(new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 44d });
                style.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 44d });

                // Disabled DatePicker text uses Gray200 in the light theme and Gray500 in the dark
                // theme.
                style.Setters.Add(CreateCommonStatesSetter(style, DatePicker.TextColorProperty, "Gray200", "Gray500", 81, 58));
                return style;
            }

            internal Style CreateEditorStyle()
            {
                Style style = new Style(typeof(Editor));

                Setter textColorSetter = new Setter { Property = Editor.TextColorProperty };
                // Editor text uses Black in the light theme, where DatePicker uses Gray900.
                textColorSetter.Value = CreateThemeBinding("Black", "White",
                    new object[] { textColorSetter, style, __root }, new NameScope(), 90, 38);
                style.Setters.Add(textColorSetter);

                style.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
                style.Setters.Add(new Setter { Property = Editor.FontFamilyProperty, Value = "OpenSansRegular" });
                style.Setters.Add(new Setter { Property = Editor.FontSizeProperty, Value = 14d });

                Setter placeholderColorSetter = new Setter { Property = Editor.PlaceholderColorProperty };
                // The placeholder colour uses the same two keys that DatePicker uses for disabled
                // text.
                placeholderColorSetter.Value = CreateThemeBinding("Gray200", "Gray500",
                    new object[] { placeholderColorSetter, style, __root }, new NameScope(), 94, 45);
                style.Setters.Add(placeholderColorSetter);

                style.Setters.Add(new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 44d });
                style.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 44d });

                style.Setters.Add(CreateCommonStatesSetter(style, Editor.TextColorProperty, "Gray300", "Gray600", 103, 58));
                return style;
            }

            /// <summary>
            /// Returns a setter for VisualStateGroups whose single group holds Normal and then
            /// Disabled. Only Disabled sets a value, on the property the caller passes in, so each
            /// control can choose which property and which colours change when it is disabled.
            /// </summary>
            private Setter CreateCommonStatesSetter(Style style, BindableProperty disabledTextColorProperty, string disabledLightKey, string disabledDarkKey, int line, int column)
            {
                Setter groupsSetter = new Setter { Property = VisualStateManager.VisualStateGroupsProperty };
                VisualStateGroupList groupList = new VisualStateGroupList();
                VisualStateGroup commonStates = new VisualStateGroup { Name = "CommonStates" };
                VisualState normalState = new VisualState { Name = "Normal" };
                VisualState disabledState = new VisualState { Name = "Disabled" };

                // This scope comes first in the scopes searched for the Disabled colour lookup,
                // ahead of iNameScope.
                INameScope scope = new NameScope();
                scope.RegisterName("CommonStates", commonStates);
                scope.RegisterName("Normal", normalState);
                scope.RegisterName("Disabled", disabledState);

                // Normal holds no setters, so it adds nothing beyond the style's own values.
                commonStates.States.Add(normalState);

                Setter disabledTextColorSetter = new Setter { Property = disabledTextColorProperty };
                // The parents are listed from the innermost object to the outermost, following the
                // nesting from this setter up to __root.
                disabledTextColorSetter.Value = CreateThemeBinding(disabledLightKey, disabledDarkKey,
                    new object[] { disabledTextColorSetter, disabledState, commonStates, groupList, groupsSetter, style, __root }, scope, line, column);
                disabledState.Setters.Add(disabledTextColorSetter);

                commonStates.States.Add(disabledState);
                groupList.Add(commonStates);
                // The value is assigned only after the list has been filled.
                groupsSetter.Value = groupList;
                return groupsSetter;
            }

            /// <summary>
            /// Resolves both keys with the same parents and scope, changing only the target
            /// property. It returns the result of AppTheme on the two resolved values.
            /// </summary>
            private BindingBase CreateThemeBinding(string lightKey, string darkKey, object[] parentsBelowExtension, INameScope scope, int line, int column)
            {
                AppThemeBindingExtension extension = new AppThemeBindingExtension();
                // The extension is placed in front of the chain. For example, three parents
                // (setter, style, __root) become a four-element array with the extension at index
                // 0.
                object[] parents = new object[parentsBelowExtension.Length + 1];
                parents[0] = extension;
                parentsBelowExtension.CopyTo(parents, 1);

                // Light is resolved before Dark, and each result is stored on the extension.
                object light = ProvideStaticResource(lightKey, parents, "Light", scope, line, column);
                extension.Light = light;
                object dark = ProvideStaticResource(darkKey, parents, "Dark", scope, line, column);
                extension.Dark = dark;
                return AppTheme(light, dark);
            }

            /// <summary>
            /// Resolves one resource key with a fresh service provider. It reports the parents, the
            /// target property and the name scopes.
            /// </summary>
            private object ProvideStaticResource(string key, object[] parents, string themeProperty, INameScope scope, int line, int column)
            {
                StaticResourceExtension extension = new StaticResourceExtension { Key = key };
                XamlServiceProvider serviceProvider = new XamlServiceProvider(rootObject);
                SimpleValueTargetProvider targetProvider = new SimpleValueTargetProvider(parents,
                    typeof(AppThemeBindingExtension).GetProperty(themeProperty), new INameScope[] { scope, iNameScope }, rootObject);
                // The same target provider is registered under both IReferenceProvider and
                // IProvideValueTarget.
                serviceProvider.Add(typeof(IReferenceProvider), targetProvider);
                serviceProvider.Add(typeof(IProvideValueTarget), targetProvider);
                serviceProvider.Add(typeof(IXmlLineInfoProvider), new XmlLineInfoProvider(new XmlLineInfo(line, column)));
                return ((IMarkupExtension)extension).ProvideValue(serviceProvider);
            }
        }
    }
}
