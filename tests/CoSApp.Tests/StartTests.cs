/*
 * Checks the app as it first starts. The StartFirst orderer runs this class before all others, so
 * no controller is plugged in and nothing has been spoken yet.
 */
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

    [Fact]
    public void FirstTextSpokenInTheSessionIsHeard()
    {
        var page = TheApp.Open<SRStimePage>("SRStPage");
        try
        {
            int mark = TheApp.Output.Count;
            TheApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Test").SendClicked());
            // With its sliders untouched, the page speaks the sample at rate 1 and pitch 1.
            TheApp.Eventually(() => TheApp.Output.Since(mark).Contains("Speak (rate 1, pitch 1): ,  11, 01, Best"), "the sample spoken");
        }
        finally
        {
            TheApp.Close();
        }
    }
}
