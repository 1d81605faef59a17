using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;

namespace __XamlGeneratedCode__
{
    public partial class DefaultStyles : ResourceDictionary
    {
        /// <summary>
        /// Builds every style at once, so the colour keys must be in the application's resources
        /// before the dictionary is created. The styles kept as XAML are merged in.
        /// </summary>
        public DefaultStyles()
        {
            StyleBuilder styles = new StyleBuilder(this);
            Add(styles.CreateButtonStyle());
            Add(styles.CreateCheckBoxStyle());
            Add(styles.CreateDatePickerStyle());
            Add(styles.CreateEditorStyle());
            Add(styles.CreateEntryStyle());
            Add(styles.CreateLabelStyle());
            Add(styles.CreatePickerStyle());
            Add(styles.CreateProgressBarStyle());
            Add(styles.CreateRadioButtonStyle());
            Add(styles.CreateRefreshViewStyle());
            Add(styles.CreateSliderStyle());
            Add(styles.CreateSwipeItemStyle());
            Add(styles.CreateTimePickerStyle());
            Add(styles.CreatePageStyle());
            Add(new ShellStyleBuilder(this).Build());
            Add(styles.CreateNavigationPageStyle());
            Add(styles.CreateTabbedPageStyle());
            MergedDictionaries.Add(new SwitchStyles());
            MergedDictionaries.Add(new SearchHandlerStyles());
        }

        /// <summary>
        /// A binding that gives the light or the dark value by the application's theme, for a
        /// setter's value. AppThemeBinding cannot be created directly in MAUI 10.0.100; its markup
        /// extension makes it once it is told the property that takes the value.
        /// </summary>
        internal static BindingBase AppTheme(object light, object dark)
        {
            AppThemeBindingExtension extension = new AppThemeBindingExtension { Light = light, Dark = dark };
            XamlServiceProvider serviceProvider = new XamlServiceProvider();
            serviceProvider.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(new object[] { extension, new Setter() }, typeof(Setter).GetProperty(nameof(Setter.Value)), (INameScope)null));
            return ((IMarkupExtension<BindingBase>)extension).ProvideValue(serviceProvider);
        }

        private sealed partial class StyleBuilder
        {
            /// <summary>The dictionary that the styles are built for; resources are looked up in it first.</summary>
            private readonly DefaultStyles __root;
            /// <summary>The root object that the XAML service providers report: the same dictionary.</summary>
            private readonly DefaultStyles rootObject;
            private readonly INameScope iNameScope = new NameScope();

            internal StyleBuilder(DefaultStyles root)
            {
                __root = root;
                rootObject = root;
            }
        }
    }

    /// <summary>The switch style, kept as XAML (SwitchStyles.xaml beside this file).</summary>
    public partial class SwitchStyles : ResourceDictionary
    {
        public SwitchStyles() => InitializeComponent();
    }

    /// <summary>The search handler and shadow styles, kept as XAML (SearchHandlerStyles.xaml beside this file).</summary>
    public partial class SearchHandlerStyles : ResourceDictionary
    {
        public SearchHandlerStyles() => InitializeComponent();
    }
}
