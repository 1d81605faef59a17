/*
 * Fills this style dictionary by having each style factory look its style up in the generated
 * DefaultStyles dictionary, by the target type's full name or by an explicit key. The AddFactory
 * overloads add only the styles that are found. The full dictionary is built on the first lookup
 * and reused by every later one.
 */
using System;
using Microsoft.Maui.Controls;

namespace GnollHackClient.Resources.Styles;

/// <summary>
/// This dictionary is a shorter form of __XamlGeneratedCode__.DefaultStyles, the fullest
/// form, which the program uses: the styles whose factories are not here are taken from it.
/// </summary>
public partial class Styles
{
	/// <summary>
	/// Built on first use by FromFullest and kept for every later lookup.
	/// </summary>
	private __XamlGeneratedCode__.DefaultStyles _fullest;

	/// <summary>Adds the factory's style; a type that no form styles adds nothing.</summary>
	private void AddFactory(Type type, Func<Style> factory, bool shared)
	{
		// A null style leaves the dictionary without an entry for the type rather than adding
		// null.
		Style style = factory();
		if (style != null)
			Add(style);
	}

	/// <summary>
	/// Keyed form, for styles stored under a name; as above, a null style adds nothing.
	/// </summary>
	private void AddFactory(string key, Func<Style> factory, bool shared)
	{
		Style style = factory();
		if (style != null)
			Add(key, style);
	}

	private Style FromFullest(string key)
	{
		_fullest ??= new __XamlGeneratedCode__.DefaultStyles();
		// A missing key and a value that is not a Style both give null, which AddFactory then
		// skips.
		return _fullest.TryGetValue(key, out object style) ? style as Style : null;
	}

	/// <summary>
	/// Implicit styles are keyed by the target type's full name, e.g.
	/// Microsoft.Maui.Controls.Button.
	/// </summary>
	private Style FromFullest(Type type) => FromFullest(type.FullName);

	private Style CreateBorderStyle() => FromFullest(typeof(Border));
	private Style CreateButtonStyle() => FromFullest(typeof(Button));
	private Style CreateCheckBoxStyle() => FromFullest(typeof(CheckBox));
	private Style CreateDatePickerStyle() => FromFullest(typeof(DatePicker));
	private Style CreateEditorStyle() => FromFullest(typeof(Editor));
	private Style CreateEntryStyle() => FromFullest(typeof(Entry));
	private Style CreateLabelStyle() => FromFullest(typeof(Label));
	private Style CreatePickerStyle() => FromFullest(typeof(Picker));
	private Style CreateProgressBarStyle() => FromFullest(typeof(ProgressBar));
	private Style CreateRadioButtonStyle() => FromFullest(typeof(RadioButton));
	private Style CreateRefreshViewStyle() => FromFullest(typeof(RefreshView));
	private Style CreateSearchBarStyle() => FromFullest(typeof(SearchBar));
	private Style CreateSearchHandlerStyle() => FromFullest(typeof(SearchHandler));
	private Style CreateShadowStyle() => FromFullest(typeof(Shadow));
	private Style CreateSliderStyle() => FromFullest(typeof(Slider));
	private Style CreateSwipeItemStyle() => FromFullest(typeof(SwipeItem));
	/// <summary>
	/// The one factory that looks up by an explicit key rather than by a type.
	/// </summary>
	private Style CreatePlatformSwitchStyle() => FromFullest("PlatformSwitchStyle");
	private Style CreateTimePickerStyle() => FromFullest(typeof(TimePicker));
	private Style CreatePageStyle() => FromFullest(typeof(Page));
	private Style CreateShellStyle() => FromFullest(typeof(Shell));
	private Style CreateNavigationPageStyle() => FromFullest(typeof(NavigationPage));
	private Style CreateTabbedPageStyle() => FromFullest(typeof(TabbedPage));
}
