/*
 * Builds the default control styles for the app as a resource dictionary, with one style factory
 * per key. Most keys are control types; one is the string "PlatformSwitchStyle". Each factory
 * creates a Style whose setters take colors from named resources. GetStaticResource looks up those
 * resources, and ThemeValue pairs a light and a dark resource into one AppTheme binding.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GnollHackClient.Resources.Styles;

public partial class Styles : ResourceDictionary
{
	public Styles()
	{
		InitializeComponent();
	}

	private void InitializeComponent()
	{
		AddFactory(typeof(ActivityIndicator), CreateActivityIndicatorStyle, true);
		AddFactory(typeof(IndicatorView), CreateIndicatorViewStyle, true);
		AddFactory(typeof(Border), CreateBorderStyle, true);
		AddFactory(typeof(BoxView), CreateBoxViewStyle, true);
		AddFactory(typeof(Button), CreateButtonStyle, true);
		AddFactory(typeof(CheckBox), CreateCheckBoxStyle, true);
		AddFactory(typeof(DatePicker), CreateDatePickerStyle, true);
		AddFactory(typeof(Editor), CreateEditorStyle, true);
		AddFactory(typeof(Entry), CreateEntryStyle, true);
		AddFactory(typeof(ImageButton), CreateImageButtonStyle, true);
		AddFactory(typeof(Label), CreateLabelStyle, true);
		AddFactory(typeof(Picker), CreatePickerStyle, true);
		AddFactory(typeof(ProgressBar), CreateProgressBarStyle, true);
		AddFactory(typeof(RadioButton), CreateRadioButtonStyle, true);
		AddFactory(typeof(RefreshView), CreateRefreshViewStyle, true);
		AddFactory(typeof(SearchBar), CreateSearchBarStyle, true);
		AddFactory(typeof(SearchHandler), CreateSearchHandlerStyle, true);
		AddFactory(typeof(Shadow), CreateShadowStyle, true);
		AddFactory(typeof(Slider), CreateSliderStyle, true);
		AddFactory(typeof(SwipeItem), CreateSwipeItemStyle, true);
		AddFactory("PlatformSwitchStyle", CreatePlatformSwitchStyle, true);
		AddFactory(typeof(TimePicker), CreateTimePickerStyle, true);
		AddFactory(typeof(Page), CreatePageStyle, true);
		AddFactory(typeof(Shell), CreateShellStyle, true);
		AddFactory(typeof(NavigationPage), CreateNavigationPageStyle, true);
		AddFactory(typeof(TabbedPage), CreateTabbedPageStyle, true);
	}

	private object GetStaticResource(string key)
	{
		// Resources in this dictionary are checked first, so a key defined here wins over the same
		// key in the application's resources.
		if (TryGetValue(key, out object value))
			return value;
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		// A key missing from both places throws instead of returning null, so a misspelled color
		// key fails as soon as its style is built.
		throw new KeyNotFoundException("Static resource not found: " + key);
	}

	private BindingBase ThemeValue(string lightKey, string darkKey)
	{
		// Both keys are resolved at once. ThemeValue("Primary", "White") throws unless both
		// "Primary" and "White" exist, even if only one theme is ever shown.
		object light = GetStaticResource(lightKey);
		object dark = GetStaticResource(darkKey);
		return __XamlGeneratedCode__.DefaultStyles.AppTheme(light, dark);
	}

	private Style CreateActivityIndicatorStyle()
	{
		Style style = new Style(typeof(ActivityIndicator));
		style.Setters.Add(new Setter { Property = ActivityIndicator.ColorProperty, Value = ThemeValue("Primary", "White") });
		return style;
	}

	private Style CreateIndicatorViewStyle()
	{
		Style style = new Style(typeof(IndicatorView));
		style.Setters.Add(new Setter { Property = IndicatorView.IndicatorColorProperty, Value = ThemeValue("Gray200", "Gray500") });
		style.Setters.Add(new Setter { Property = IndicatorView.SelectedIndicatorColorProperty, Value = ThemeValue("Gray950", "Gray100") });
		return style;
	}

	private Style CreateBoxViewStyle()
	{
		Style style = new Style(typeof(BoxView));
		style.Setters.Add(new Setter { Property = BoxView.ColorProperty, Value = ThemeValue("Gray950", "Gray200") });
		return style;
	}

	private Style CreateImageButtonStyle()
	{
		Style style = new Style(typeof(ImageButton));
		// The Normal state has no setters. Leaving Disabled therefore brings opacity back to this
		// base value of 1.
		style.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1d });
		style.Setters.Add(new Setter { Property = ImageButton.BorderColorProperty, Value = Colors.Transparent });
		style.Setters.Add(new Setter { Property = ImageButton.BorderWidthProperty, Value = 0d });
		style.Setters.Add(new Setter { Property = ImageButton.CornerRadiusProperty, Value = 0 });
		style.Setters.Add(new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 44d });
		style.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 44d });

		// VisualStateManager matches these group and state names, "CommonStates", "Normal" and
		// "Disabled", as spelled here.
		VisualStateGroup commonStates = new VisualStateGroup { Name = "CommonStates" };
		VisualState normalState = new VisualState { Name = "Normal" };
		commonStates.States.Add(normalState);
		VisualState disabledState = new VisualState { Name = "Disabled" };
		disabledState.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.5 });
		commonStates.States.Add(disabledState);

		VisualStateGroupList stateGroups = new VisualStateGroupList();
		stateGroups.Add(commonStates);
		style.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = stateGroups });
		return style;
	}
}
