/*
 * Builds the shell and adds a primary toolbar item showing the app version after "CoSA r".
 */
namespace CoSApp;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        var version = AppInfo.Current.VersionString;
        ToolbarItems.Add(new ToolbarItem
        {
            Text = $"CoSA r{version}",
            Order = ToolbarItemOrder.Primary,
            Priority = 0
        
    });

    }
}
