/*
 * Follows UsbService's connection handling as MainPage shows it, with a simulated controller on
 * the serial line. Each case is judged by the lines the controller receives and by the toasts the
 * app prints.
 */
using Xunit;

namespace CoSApp.Tests;

/// <summary>The monitor of UsbService, through MainPage, with the controller on a socat wire.</summary>
public class ConnectTests
{
    [Fact]
    public void ExtendedBannerConnects()
    {
        // Output is shared by every test, so only the lines printed after this mark count.
        int mark = TheApp.Output.Count;
        var controller = Controller.Plug(Controller.Extended);
        Assert.Equal("help", controller.Received.First());
        Assert.Contains("Toast: Connected", TheApp.Output.Since(mark));
    }

    [Fact]
    public void BaseBannerClosesThePortAfterOneHelp()
    {
        int mark = TheApp.Output.Count;
        var controller = Controller.Plug(Controller.Base);
        // The pause gives the app time to send anything after its first help before the list is
        // checked.
        Thread.Sleep(1500);
        Assert.Equal(new[] { "help" }, controller.Received);
        Assert.Contains("Toast: Not Extended", TheApp.Output.Since(mark));
    }

    [Fact]
    public void StopBeforeAnyDeviceWasOpenedResetsTheState()
    {
        var service = new Platforms.Android.UsbService();
        service.StopMonitor();
        Assert.Equal((0, ""), (service.IsConnected, service.FwVer));
    }

    [Fact]
    public void UnplugClearsTheFirmware()
    {
        // Plugging and disposing at once leaves it to the monitor to see the unplug and blank
        // FwVersion on MainPage.
        Controller.Plug(Controller.Base).Dispose();
        int mark = TheApp.Output.Count;
        TheApp.Eventually(() => TheApp.Text(TheApp.MainPage, "FwVersion") == "", "the unplug");
        Assert.Contains("Toast: Not connected", TheApp.Output.Since(mark));
    }
}
