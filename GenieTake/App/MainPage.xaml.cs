/*
 * Code-behind for the main page that only loads its XAML.
 */
namespace GenieTake.App;

public sealed partial class MainPage : Page
{
	public MainPage()
	{
		this.InitializeComponent();
	}
}
