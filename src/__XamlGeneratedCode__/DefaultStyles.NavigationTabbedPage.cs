/*
 * Builds the default Style objects for NavigationPage and TabbedPage, in which every bar, text,
 * icon and tab color switches between a light-theme and a dark-theme resource. Each Create method
 * makes a Style for its page type and calls AddThemeSetter once per property with a pair of
 * resource keys. AddThemeSetter resolves the light key and then the dark key through
 * ProvideResource, combines the two values with AppTheme and adds the result to the style as a
 * setter. ProvideResource looks up each key as a static resource, using the root object and name
 * scope held by StyleBuilder.
 */
namespace __XamlGeneratedCode__
{
	[global::Microsoft.Maui.Controls.Xaml.XamlFilePath("Resources\\Styles\\Styles.xaml")]
	[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
	public partial class DefaultStyles: global::Microsoft.Maui.Controls.ResourceDictionary
	{
			private sealed partial class StyleBuilder
			{
				/// <summary>
				/// Adds three setters, each given its light key first and its dark key second; for
				/// example, the bar background uses "Primary" in light theme and "Gray950" in dark
				/// theme.
				/// </summary>
				internal global::Microsoft.Maui.Controls.Style CreateNavigationPageStyle()
				{
					var style = new global::Microsoft.Maui.Controls.Style(typeof(global::Microsoft.Maui.Controls.NavigationPage));
					AddThemeSetter(style, global::Microsoft.Maui.Controls.NavigationPage.BarBackgroundColorProperty, "Primary", "Gray950", 381, 47);
					AddThemeSetter(style, global::Microsoft.Maui.Controls.NavigationPage.BarTextColorProperty, "Gray200", "White", 382, 41);
					AddThemeSetter(style, global::Microsoft.Maui.Controls.NavigationPage.IconColorProperty, "Gray200", "White", 383, 38);
					return style;
				}
				/// <summary>
				/// Adds four theme setters; the selected and unselected tab colors use Gray950 and
				/// Gray200 in opposite order, so in each theme the two tab colors differ.
				/// </summary>
				internal global::Microsoft.Maui.Controls.Style CreateTabbedPageStyle()
				{
					var style = new global::Microsoft.Maui.Controls.Style(typeof(global::Microsoft.Maui.Controls.TabbedPage));
					AddThemeSetter(style, global::Microsoft.Maui.Controls.TabbedPage.BarBackgroundColorProperty, "White", "Gray950", 387, 47);
					AddThemeSetter(style, global::Microsoft.Maui.Controls.TabbedPage.BarTextColorProperty, "Primary", "White", 388, 41);
					AddThemeSetter(style, global::Microsoft.Maui.Controls.TabbedPage.UnselectedTabColorProperty, "Gray200", "Gray950", 389, 47);
					AddThemeSetter(style, global::Microsoft.Maui.Controls.TabbedPage.SelectedTabColorProperty, "Gray950", "Gray200", 390, 45);
					return style;
				}
				/// <summary>
				/// The line and position arguments only reach the line-info provider built in
				/// ProvideResource; they do not affect the resolved value.
				/// </summary>
				private void AddThemeSetter(global::Microsoft.Maui.Controls.Style style, global::Microsoft.Maui.Controls.BindableProperty property, string lightKey, string darkKey, int line, int position)
				{
					var extension = new global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension();
					var setter = new global::Microsoft.Maui.Controls.Setter();
					var scope = new global::Microsoft.Maui.Controls.Internals.NameScope() as global::Microsoft.Maui.Controls.Internals.INameScope;
					setter.Property = property;
					// The parent chain runs from the extension out to the root, and the same array
					// shape is passed for both lookups so each resource is resolved in the same
					// context.
					var light = ProvideResource(lightKey, new object[] {extension, setter, style, __root}, "Light", scope, line, position);
					extension.Light = light;
					var dark = ProvideResource(darkKey, new object[] {extension, setter, style, __root}, "Dark", scope, line, position);
					extension.Dark = dark;
					var binding = AppTheme(light, dark);
					setter.Value = binding;
					// The value given to the style is the same object that the local setter
					// receives.
					style.Setters.Add(new global::Microsoft.Maui.Controls.Setter {Property = property, Value = binding});
				}
				/// <summary>
				/// The themeProperty name is looked up on AppThemeBindingExtension by reflection,
				/// so it must be "Light" or "Dark" for the value target to name a real property.
				/// </summary>
				private object ProvideResource(string key, object[] parents, string themeProperty, global::Microsoft.Maui.Controls.Internals.INameScope scope, int line, int position)
				{
					var resource = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
					resource.Key = key;
					var serviceProvider = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider(rootObject);
					// The per-call scope is listed before iNameScope.
					var valueTargetProvider = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(parents, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty(themeProperty), new global::Microsoft.Maui.Controls.Internals.INameScope[] {scope, iNameScope}, rootObject);
					serviceProvider.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), valueTargetProvider);
					serviceProvider.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), valueTargetProvider);
					serviceProvider.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(line, position)));
					// A key that is not found makes the static resource lookup fail instead of
					// returning a value.
					return (resource as global::Microsoft.Maui.Controls.Xaml.IMarkupExtension).ProvideValue(serviceProvider);
				}
			}
	}
}
