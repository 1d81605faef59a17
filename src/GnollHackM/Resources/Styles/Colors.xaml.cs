using Microsoft.Maui.Controls;

namespace GnollHackM;

/// <summary>
/// The colour keys of Colors.xaml, which every style reads: merged into the application's
/// resources before the styles.
/// </summary>
public partial class GHColorsDictionary : ResourceDictionary
{
    public GHColorsDictionary()
    {
        InitializeComponent();
    }
}
