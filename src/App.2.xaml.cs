using Microsoft.Maui.Storage; // Preferences

namespace CoSApp;

public partial class App : Application
{
	public App()
	{
		InitializeComponent();


	}

	/// <summary>
	/// MAUI calls this for each window, and each call builds a new AppShell.
	/// </summary>
	protected override Window CreateWindow(IActivationState? activationState)
	{
		return new Window(new AppShell());
	}

}
