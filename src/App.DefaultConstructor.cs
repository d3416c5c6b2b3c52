/*
 * App's constructor only loads its XAML-defined components.
 */
namespace CoSApp;

public partial class App : Application
{
	public App()
	{
		InitializeComponent();


	}

}
