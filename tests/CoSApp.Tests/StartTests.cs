using Xunit;

namespace CoSApp.Tests;

public class StartTests
{
    [Fact]
    public void HostShowsMainPageWithNoFirmwareWhileNothingIsPlugged()
    {
        var mainPage = TheApp.MainPage;
        Assert.Same(mainPage, TheApp.OnMain(() => Shell.Current.CurrentPage));
        Assert.Equal("- - -", TheApp.Text(mainPage, "FwVersion"));
    }
}
