/*
 * Builds two styles for the DefaultStyles resource dictionary: one for TimePicker and one for
 * Page. Each theme-dependent color is produced the same way. A StaticResourceExtension with a
 * resource key resolves its value through a service provider. That provider's target lists the
 * value's parent objects and name scopes, and the light and dark results are then passed to
 * AppTheme. Fixed values such as font, size and transparency go straight into setters added to the
 * style. Every lookup uses rootObject, __root and iNameScope, which are not declared in these
 * methods.
 */
namespace __XamlGeneratedCode__;

public partial class DefaultStyles : global::Microsoft.Maui.Controls.ResourceDictionary
{
	private sealed partial class StyleBuilder
	{
		/// <summary>
		/// Returns a new TimePicker style on each call, since every object below is created inside
		/// the call. It sets a themed text color, a transparent background, the OpenSansRegular
		/// font at size 14 and a 44 by 44 minimum size request. It also adds a CommonStates group
		/// whose Disabled state switches to a second themed text color.
		/// </summary>
		internal global::Microsoft.Maui.Controls.Style CreateTimePickerStyle()
		{
			// All objects are created up front so that the value-target providers below can list
			// them as parents of the value being resolved.
			var darkTextResource = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var lightTextResource = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var textColorExtension = new global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension();
			var textColorSetter = new global::Microsoft.Maui.Controls.Setter();
			var normalState = new global::Microsoft.Maui.Controls.VisualState();
			var disabledLightResource = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var disabledDarkResource = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var disabledColorExtension = new global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension();
			var disabledTextColorSetter = new global::Microsoft.Maui.Controls.Setter();
			var disabledState = new global::Microsoft.Maui.Controls.VisualState();
			var commonStates = new global::Microsoft.Maui.Controls.VisualStateGroup();
			var stateGroups = new global::Microsoft.Maui.Controls.VisualStateGroupList();
			var stateGroupsSetter = new global::Microsoft.Maui.Controls.Setter();
			var style = new global::Microsoft.Maui.Controls.Style(typeof(global::Microsoft.Maui.Controls.TimePicker));
			// textScope goes with the base text color lookups; statesScope goes with the
			// disabled-state lookups and holds the registered state names.
			var textScope = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var statesScope = new global::Microsoft.Maui.Controls.Internals.NameScope();
			((global::Microsoft.Maui.Controls.Internals.INameScope)statesScope).RegisterName("CommonStates", commonStates);
			((global::Microsoft.Maui.Controls.Internals.INameScope)statesScope).RegisterName("Normal", normalState);
			((global::Microsoft.Maui.Controls.Internals.INameScope)statesScope).RegisterName("Disabled", disabledState);
			// This setter and textColorExtension appear only as parents in the lookup chain below;
			// the setter actually added to style.Setters is a separate one built once the color is
			// resolved.
			textColorSetter.Property = global::Microsoft.Maui.Controls.TimePicker.TextColorProperty;
			lightTextResource.Key = "Gray900";
			var lightTextServices = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider(rootObject);
			// The target provider tells the lookup which property the value is for, Light on
			// AppThemeBindingExtension, and which parents and name scopes enclose it; parents are
			// ordered from the extension outward to __root.
			var lightTextTarget = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { textColorExtension, textColorSetter, style, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Light"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { textScope, iNameScope }, rootObject);
			lightTextServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), lightTextTarget);
			lightTextServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), lightTextTarget);
			// The line-info provider gives the lookup a source position it can report if
			// resolution fails.
			lightTextServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(342, 38)));
			// ProvideValue resolves the Gray900 key through these services; the result is typed
			// object, so no conversion happens here.
			var lightText = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)lightTextResource).ProvideValue(lightTextServices);
			textColorExtension.Light = lightText;
			// The dark variant repeats the sequence with key White and needs its own service
			// provider because the target property is Dark rather than Light.
			darkTextResource.Key = "White";
			var darkTextServices = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider(rootObject);
			var darkTextTarget = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { textColorExtension, textColorSetter, style, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Dark"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { textScope, iNameScope }, rootObject);
			darkTextServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), darkTextTarget);
			darkTextServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), darkTextTarget);
			darkTextServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(342, 38)));
			var darkText = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)darkTextResource).ProvideValue(darkTextServices);
			textColorExtension.Dark = darkText;
			// The value returned by AppTheme is stored in both the parent-chain setter and the
			// setter added to the style.
			var textColor = AppTheme(lightText, darkText);
			textColorSetter.Value = textColor;
			// Setters in a style apply at style precedence, so a TextColor set directly on a
			// TimePicker overrides this one.
			var textColorStyleSetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.TimePicker.TextColorProperty,
				Value = textColor
			};
			style.Setters.Add(textColorStyleSetter);
			var backgroundSetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
				Value = global::Microsoft.Maui.Graphics.Colors.Transparent
			};
			style.Setters.Add(backgroundSetter);
			var fontFamilySetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.TimePicker.FontFamilyProperty,
				Value = "OpenSansRegular"
			};
			style.Setters.Add(fontFamilySetter);
			var fontSizeSetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.TimePicker.FontSizeProperty,
				Value = 14d
			};
			style.Setters.Add(fontSizeSetter);
			// The same 44 is used for both the height and width requests, giving the picker a
			// minimum 44 by 44 request that layouts may still constrain.
			var minimumHeightSetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualElement.MinimumHeightRequestProperty,
				Value = 44d
			};
			style.Setters.Add(minimumHeightSetter);
			var minimumWidthSetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualElement.MinimumWidthRequestProperty,
				Value = 44d
			};
			style.Setters.Add(minimumWidthSetter);
			// The state groups are assembled bottom-up: states get names and setters and join
			// CommonStates, the group joins stateGroups, and only then is stateGroups assigned as
			// a setter value.
			stateGroupsSetter.Property = global::Microsoft.Maui.Controls.VisualStateManager.VisualStateGroupsProperty;
			commonStates.Name = "CommonStates";
			normalState.Name = "Normal";
			// Normal has no setters, so when the control leaves Disabled the VisualStateManager
			// drops Disabled's setter and TextColor falls back to the style value.
			commonStates.States.Add(normalState);
			disabledState.Name = "Disabled";
			disabledTextColorSetter.Property = global::Microsoft.Maui.Controls.TimePicker.TextColorProperty;
			disabledLightResource.Key = "Gray300";
			var disabledLightServices = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider(rootObject);
			// Disabled lookups list a longer parent chain, from the extension through the state,
			// group, group list and setter up to the style and __root, and they use statesScope
			// instead of textScope.
			var disabledLightTarget = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { disabledColorExtension, disabledTextColorSetter, disabledState, commonStates, stateGroups, stateGroupsSetter, style, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Light"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { statesScope, iNameScope }, rootObject);
			disabledLightServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), disabledLightTarget);
			disabledLightServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), disabledLightTarget);
			disabledLightServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(354, 58)));
			var disabledLight = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)disabledLightResource).ProvideValue(disabledLightServices);
			disabledColorExtension.Light = disabledLight;
			// The dark disabled color uses key Gray600, again with its own provider because the
			// target property is Dark.
			disabledDarkResource.Key = "Gray600";
			var disabledDarkServices = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider(rootObject);
			var disabledDarkTarget = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { disabledColorExtension, disabledTextColorSetter, disabledState, commonStates, stateGroups, stateGroupsSetter, style, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Dark"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { statesScope, iNameScope }, rootObject);
			disabledDarkServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), disabledDarkTarget);
			disabledDarkServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), disabledDarkTarget);
			disabledDarkServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(354, 58)));
			var disabledDark = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)disabledDarkResource).ProvideValue(disabledDarkServices);
			disabledColorExtension.Dark = disabledDark;
			// The disabled pair goes through the same AppTheme call as the normal text color, so
			// both colors follow the app theme in the same way.
			var disabledTextColor = AppTheme(disabledLight, disabledDark);
			disabledTextColorSetter.Value = disabledTextColor;
			var disabledTextColorStateSetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.TimePicker.TextColorProperty,
				Value = disabledTextColor
			};
			// This setter only applies while the control is in the Disabled state, where it takes
			// precedence over the style's TextColor.
			disabledState.Setters.Add(disabledTextColorStateSetter);
			commonStates.States.Add(disabledState);
			stateGroups.Add(commonStates);
			// stateGroups is assigned only after it is filled; the setter added to the style below
			// holds the same list object.
			stateGroupsSetter.Value = stateGroups;
			var stateGroupsStyleSetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualStateManager.VisualStateGroupsProperty,
				Value = stateGroups
			};
			style.Setters.Add(stateGroupsStyleSetter);
			return style;
		}
		/// <summary>
		/// Returns a new Page style with zero padding and a themed background, keyed White for
		/// light and Black for dark. The background is resolved the same way as the TimePicker text
		/// color.
		/// </summary>
		internal global::Microsoft.Maui.Controls.Style CreatePageStyle()
		{
			var darkResource = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var lightResource = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var backgroundExtension = new global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension();
			var backgroundSetter = new global::Microsoft.Maui.Controls.Setter();
			var style = new global::Microsoft.Maui.Controls.Style(typeof(global::Microsoft.Maui.Controls.Page));
			var scope = new global::Microsoft.Maui.Controls.Internals.NameScope();
			// ApplyToDerivedTypes lets the style reach subclasses of Page such as ContentPage, not
			// only objects whose type is exactly Page.
			style.ApplyToDerivedTypes = true;
			var paddingSetter = new global::Microsoft.Maui.Controls.Setter
			{
				// A single-value Thickness is uniform, so all four sides get zero padding.
				Property = global::Microsoft.Maui.Controls.Page.PaddingProperty,
				Value = new global::Microsoft.Maui.Thickness(0d)
			};
			style.Setters.Add(paddingSetter);
			// As with the TimePicker text color, this setter serves only as a parent in the lookup
			// chain; the setter added to the style is created after resolution.
			backgroundSetter.Property = global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty;
			lightResource.Key = "White";
			var lightServices = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider(rootObject);
			// One name scope serves both lookups here because this style registers no named
			// states.
			var lightTarget = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { backgroundExtension, backgroundSetter, style, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Light"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { scope, iNameScope }, rootObject);
			lightServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), lightTarget);
			lightServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), lightTarget);
			lightServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(364, 44)));
			var light = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)lightResource).ProvideValue(lightServices);
			backgroundExtension.Light = light;
			darkResource.Key = "Black";
			var darkServices = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider(rootObject);
			var darkTarget = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { backgroundExtension, backgroundSetter, style, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Dark"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { scope, iNameScope }, rootObject);
			darkServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), darkTarget);
			darkServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), darkTarget);
			darkServices.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(364, 44)));
			var dark = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)darkResource).ProvideValue(darkServices);
			backgroundExtension.Dark = dark;
			// The background goes into both setters, and the style setter is added after the
			// padding setter.
			var background = AppTheme(light, dark);
			backgroundSetter.Value = background;
			var backgroundStyleSetter = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
				Value = background
			};
			style.Setters.Add(backgroundStyleSetter);
			return style;
		}
	}
}
