using Microsoft.Maui.Storage; // Preferences

namespace CoSApp;

public partial class App : Application
{
	public App()
	{
		InitializeComponent();


	}

}
