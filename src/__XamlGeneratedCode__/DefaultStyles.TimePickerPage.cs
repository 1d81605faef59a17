namespace __XamlGeneratedCode__;

public partial class DefaultStyles : global::Microsoft.Maui.Controls.ResourceDictionary
{
	private sealed partial class StyleBuilder
	{
		/// <summary>
		/// Builds the shared TimePicker look: theme-aware text colour, transparent background,
		/// font, size, a 44 by 44 minimum, and a Disabled state that greys the text.
		/// </summary>
		internal global::Microsoft.Maui.Controls.Style CreateTimePickerStyle()
		{
			var __x1 = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var __x0 = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var __x2 = new global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension();
			var __x3 = new global::Microsoft.Maui.Controls.Setter();
			var __x4 = new global::Microsoft.Maui.Controls.VisualState();
			var __x7 = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var __x6 = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var __x8 = new global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension();
			var __x9 = new global::Microsoft.Maui.Controls.Setter();
			var __xa = new global::Microsoft.Maui.Controls.VisualState();
			var __xc = new global::Microsoft.Maui.Controls.VisualStateGroup();
			var __xb = new global::Microsoft.Maui.Controls.VisualStateGroupList();
			var __xd = new global::Microsoft.Maui.Controls.Setter();
			// The style's target type is TimePicker, so every setter below must name a property
			// that a TimePicker carries.
			var __xe = new global::Microsoft.Maui.Controls.Style(typeof(global::Microsoft.Maui.Controls.TimePicker));
			var __x12 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x13 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x14 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x15 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x16 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x17 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x18 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x19 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x1a = new global::Microsoft.Maui.Controls.Internals.NameScope();
			((global::Microsoft.Maui.Controls.Internals.INameScope)__x1a).RegisterName("CommonStates", (object)__xc);
			((global::Microsoft.Maui.Controls.Internals.INameScope)__x1a).RegisterName("Normal", (object)__x4);
			((global::Microsoft.Maui.Controls.Internals.INameScope)__x1a).RegisterName("Disabled", (object)__xa);
			__x3.Property = global::Microsoft.Maui.Controls.TimePicker.TextColorProperty;
			__x0.Key = "Gray900";
			// Each StaticResource lookup gets its own service provider. It reports which object
			// and property receive the value, and which name scopes to search.
			var __x1b = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider((object)rootObject);
			var __x1c = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { __x2, __x3, __xe, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Light"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { __x13, iNameScope }, (object)rootObject);
			__x1b.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), __x1c);
			__x1b.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), __x1c);
			// The position recorded here only feeds error reporting. A lookup that fails is
			// reported against this point.
			__x1b.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(342, 38)));
			// Resolves "Gray900" by key at the moment the style is built. The key must already
			// exist in a dictionary reachable from here, or the lookup fails.
			var __g = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)__x0).ProvideValue((global::System.IServiceProvider)__x1b);
			__x2.Light = __g;
			__x1.Key = "White";
			var __x1d = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider((object)rootObject);
			var __x1e = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { __x2, __x3, __xe, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Dark"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { __x13, iNameScope }, (object)rootObject);
			__x1d.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), __x1e);
			__x1d.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), __x1e);
			__x1d.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(342, 38)));
			var __g0 = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)__x1).ProvideValue((global::System.IServiceProvider)__x1d);
			__x2.Dark = __g0;
			// AppThemeBinding picks Light or Dark from the current app theme. It switches again
			// when the system theme changes, so both values must be set.
			var __x1f = AppTheme(__g, __g0);
			__x3.Value = __x1f;
			// The setter that is added to the style reuses the same binding object, so the colours
			// resolved above are the ones applied.
			var __x20 = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.TimePicker.TextColorProperty,
				Value = __x1f
			};
			__xe.Setters.Add(__x20);
			var __x21 = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
				Value = global::Microsoft.Maui.Graphics.Colors.Transparent
			};
			__xe.Setters.Add(__x21);
			var __x22 = new global::Microsoft.Maui.Controls.Setter
			{
				// This name must match a font alias registered with the app.
				Property = global::Microsoft.Maui.Controls.TimePicker.FontFamilyProperty,
				Value = "OpenSansRegular"
			};
			__xe.Setters.Add(__x22);
			var __x23 = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.TimePicker.FontSizeProperty,
				Value = 14d
			};
			__xe.Setters.Add(__x23);
			var __x24 = new global::Microsoft.Maui.Controls.Setter
			{
				// Keeps the picker at least 44 units tall and wide, even when its text is short.
				Property = global::Microsoft.Maui.Controls.VisualElement.MinimumHeightRequestProperty,
				Value = 44d
			};
			__xe.Setters.Add(__x24);
			var __x25 = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualElement.MinimumWidthRequestProperty,
				Value = 44d
			};
			__xe.Setters.Add(__x25);
			__xd.Property = global::Microsoft.Maui.Controls.VisualStateManager.VisualStateGroupsProperty;
			// The VisualStateManager moves between states by name. "CommonStates", "Normal" and
			// "Disabled" must keep these exact spellings, or the disabled grey is never applied.
			__xc.Name = "CommonStates";
			__x4.Name = "Normal";
			// Normal has no setters, so returning to it drops the Disabled colour and brings back
			// the style's base text colour.
			__xc.States.Add(__x4);
			__xa.Name = "Disabled";
			__x9.Property = global::Microsoft.Maui.Controls.TimePicker.TextColorProperty;
			// Disabled text is Gray300 in light theme and Gray600 in dark theme. Both keys are
			// resolved the same way as the normal text colour.
			__x7.Key = "Gray300";
			var __x26 = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider((object)rootObject);
			var __x27 = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { __x8, __x9, __xa, __xc, __xb, __xd, __xe, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Light"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { __x1a, iNameScope }, (object)rootObject);
			__x26.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), __x27);
			__x26.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), __x27);
			__x26.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(354, 58)));
			var __g1 = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)__x7).ProvideValue((global::System.IServiceProvider)__x26);
			__x8.Light = __g1;
			__x6.Key = "Gray600";
			var __x28 = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider((object)rootObject);
			var __x29 = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { __x8, __x9, __xa, __xc, __xb, __xd, __xe, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Dark"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { __x1a, iNameScope }, (object)rootObject);
			__x28.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), __x29);
			__x28.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), __x29);
			__x28.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(354, 58)));
			var __g2 = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)__x6).ProvideValue((global::System.IServiceProvider)__x28);
			__x8.Dark = __g2;
			var __x2a = AppTheme(__g1, __g2);
			__x9.Value = __x2a;
			var __x2b = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.TimePicker.TextColorProperty,
				Value = __x2a
			};
			// The colour only takes effect while the control is in the Disabled state, for example
			// when IsEnabled is false.
			__xa.Setters.Add(__x2b);
			// Disabled is added after its setter is filled. The group is complete before it goes
			// into the list.
			__xc.States.Add(__xa);
			__xb.Add(__xc);
			// The whole group list is finished before it becomes a setter value, so the style
			// never holds a half-built state set.
			__xd.Value = __xb;
			var __x2c = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualStateManager.VisualStateGroupsProperty,
				Value = __xb
			};
			__xe.Setters.Add(__x2c);
			return __xe;
		}
		/// <summary>
		/// Builds the shared page look: no padding, with a white background in light theme and a
		/// black one in dark theme.
		/// </summary>
		internal global::Microsoft.Maui.Controls.Style CreatePageStyle()
		{
			var __x31 = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var __x30 = new global::Microsoft.Maui.Controls.Xaml.StaticResourceExtension();
			var __x32 = new global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension();
			var __x33 = new global::Microsoft.Maui.Controls.Setter();
			var __x34 = new global::Microsoft.Maui.Controls.Style(typeof(global::Microsoft.Maui.Controls.Page));
			var __x35 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x36 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			var __x37 = new global::Microsoft.Maui.Controls.Internals.NameScope();
			// Without this flag the style would match only the exact Page type. With it,
			// ContentPage and other derived pages get it as well.
			__x34.ApplyToDerivedTypes = true;
			var __x38 = new global::Microsoft.Maui.Controls.Setter
			{
				// Thickness(0) clears all four sides, so page content starts at the page edges.
				Property = global::Microsoft.Maui.Controls.Page.PaddingProperty,
				Value = new global::Microsoft.Maui.Thickness(0d)
			};
			__x34.Setters.Add(__x38);
			__x33.Property = global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty;
			__x30.Key = "White";
			var __x39 = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider((object)rootObject);
			var __x3a = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { __x32, __x33, __x34, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Light"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { __x37, iNameScope }, (object)rootObject);
			__x39.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), __x3a);
			__x39.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), __x3a);
			__x39.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(364, 44)));
			// "White" and "Black" must be resource keys that already exist when this runs. They
			// are resolved once here, and the binding then chooses between the two results.
			var __g3 = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)__x30).ProvideValue((global::System.IServiceProvider)__x39);
			__x32.Light = __g3;
			__x31.Key = "Black";
			var __x3b = new global::Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider((object)rootObject);
			var __x3c = new global::Microsoft.Maui.Controls.Xaml.Internals.SimpleValueTargetProvider(new object[] { __x32, __x33, __x34, __root }, typeof(global::Microsoft.Maui.Controls.Xaml.AppThemeBindingExtension).GetProperty("Dark"), new global::Microsoft.Maui.Controls.Internals.INameScope[] { __x37, iNameScope }, (object)rootObject);
			__x3b.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IReferenceProvider), __x3c);
			__x3b.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IProvideValueTarget), __x3c);
			__x3b.Add(typeof(global::Microsoft.Maui.Controls.Xaml.IXmlLineInfoProvider), new global::Microsoft.Maui.Controls.Xaml.Internals.XmlLineInfoProvider(new global::Microsoft.Maui.Controls.Xaml.XmlLineInfo(364, 44)));
			var __g4 = ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)__x31).ProvideValue((global::System.IServiceProvider)__x3b);
			__x32.Dark = __g4;
			// The page background follows the system theme: White when light, Black when dark.
			var __x3d = AppTheme(__g3, __g4);
			__x33.Value = __x3d;
			var __x3e = new global::Microsoft.Maui.Controls.Setter
			{
				Property = global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
				Value = __x3d
			};
			__x34.Setters.Add(__x3e);
			return __x34;
		}
	}
}
