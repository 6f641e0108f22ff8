// Stand-in for MahApps.Metro, which NuGet doesn't serve here: MetroWindow is a plain Window,
// mapped to the XAML namespace that IPAddressView.xaml uses.
[assembly: System.Windows.Markup.XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
	/// <summary>
	/// A plain Window without the metro styling.
	/// </summary>
	public class MetroWindow : System.Windows.Window
	{
	}
}
