/*
 * Covers PlotPage. It checks the live potentiometer frame and its point on the curve, and lap
 * counting from SM and SB event lines in the long and 1-0-1 modes. It also checks that the min lap
 * and tolerance are saved to config and that the event log can be exported. Save fills MinLapDur
 * and Sect and expects a Saved toast. WaitForLaps polls the lap count shown in DataEntry4.
 */
using OxyPlot.Maui.Skia;
using OxyPlot.Series;
using Xunit;

namespace CoSApp.Tests;

/// <summary>PlotPage as MainPage pushes it, with the controller on the wire.</summary>
public class PlotPageTests : IDisposable
{
    private readonly Controller controller = Controller.Connected();
    private readonly PlotPage page;

    public PlotPageTests()
    {
        int mark = controller.Received.Count;
        page = TheApp.Open<PlotPage>("PloPage");
        controller.Expect(mark, "getsys");
        // DataEntry2 showing 50 is the sign that the getsys answer has been read.
        TheApp.Eventually(() => TheApp.Text(page, "DataEntry2") == "50", "the settings");
    }

    public void Dispose() => TheApp.Close();

    private void Click(string button) => TheApp.OnMain(() => page.FindByName<Button>(button).SendClicked());

    private void Check(string box, bool value) => TheApp.OnMain(() => page.FindByName<CheckBox>(box).IsChecked = value);

    private void Save(string minLap, string tolerance)
    {
        int output = TheApp.Output.Count;
        TheApp.OnMain(() =>
        {
            page.FindByName<Entry>("MinLapDur").Text = minLap;
            page.FindByName<Entry>("Sect").Text = tolerance;
        });
        Click("SaveCfg");
        Assert.Contains("Toast: Saved", TheApp.Output.Since(output));
    }

    private void WaitForLaps(string laps) => TheApp.Eventually(() => TheApp.Text(page, "DataEntry4") == laps, laps + " laps");

    [Fact]
    public void PotentiometersShowTheLiveFrame()
    {
        int mark = controller.Received.Count;
        Check("potCheckBox", true);
        controller.Expect(mark, "set_00=1");
        controller.Send(Controller.Frame);
        TheApp.Eventually(() => TheApp.Text(page, "DataEntry2") == "90", "the frame");
        Assert.Equal(new[] { "120", "90", "30" }, new[] { "DataEntry1", "DataEntry2", "DataEntry3" }.Select(n => TheApp.Text(page, n)));
        Assert.Equal(Colors.DarkRed, TheApp.OnMain(() => page.FindByName<Entry>("DataEntry1").BackgroundColor));
        var live = TheApp.OnMain(() => page.FindByName<PlotView>("PlotView").Model.Series.OfType<ScatterSeries>().Single(s => s.Title == "Live").Points.Single());
        // The Live scatter point is (Abs, Out) of the frame, which here is (512, 300).
        Assert.Equal((512.0, 300.0), (live.X, live.Y));

        Check("potCheckBox", false);
        controller.Expect(mark, "set_00=1", "set_00=0");
    }

    [Fact]
    public void LongMaxCountsLapsFromStraightsAndKeepsTheBest()
    {
        // The min lap is 250, so the waits of 600 and 350 let each following SM count, while an SM
        // sent straight after a lap is too soon.
        Save("250", "10");
        int mark = controller.Received.Count, output = TheApp.Output.Count;
        Check("LapCheckLong", true);
        // Long mode is switched on with set_10=1.
        controller.Expect(mark, "set_10=1");

        Thread.Sleep(600);
        controller.Send("SM;2000");
        WaitForLaps("1");
        Thread.Sleep(350);
        controller.Send("SM;2100");
        WaitForLaps("2");
        string best = TheApp.Text(page, "DataEntry6");
        // After two laps the best lap equals the last one, and the best is shown in green.
        Assert.Equal(TheApp.Text(page, "DataEntry5"), best);
        Assert.Equal(Colors.Green, TheApp.OnMain(() => page.FindByName<Entry>("DataEntry6").BackgroundColor));
        controller.Send("SM;2100");   // sooner than the min lap: no lap
        Thread.Sleep(600);
        controller.Send("SM;2050");
        WaitForLaps("3");

        // The third lap changes the last lap shown, but not the best.
        Assert.Equal(best, TheApp.Text(page, "DataEntry6"));
        Assert.NotEqual(best, TheApp.Text(page, "DataEntry5"));
        // Each of the three laps is spoken once, at the rate and pitch that the page sets.
        Assert.Equal(3, TheApp.Output.Since(output).Count(l => l.StartsWith("Speak (rate 2.1, pitch 0.9): 0 ")));
        var sectors = TheApp.OnMain(() => page.FindByName<PlotView>("PlotSectMax").Model.Series.OfType<HighLowSeries>().Single().Items.Single());
        // The Max chart holds a single entry, at index 0, which is labelled Max 1. UpdateGroup
        // sets its Close to the New value, which here is 2100.
        Assert.Equal((0.0, 2100.0), (sectors.X, sectors.Close));
    }

    [Fact]
    public void PollingGoesOnWhenThePageIsShownAgain()
    {
        TheApp.AwayAndBack();
        controller.Send(Controller.Frame);
        TheApp.Eventually(() => TheApp.Text(page, "DataEntry2") == "90", "the frame");
    }

    [Fact]
    public void OneZeroOneLearnsStraightBrakeStraightAndAWrongBrakeStartsOver()
    {
        // With no min lap, 1-0-1 mode counts a lap once a straight, a brake and a straight have
        // come in order.
        Save("0", "10");
        Check("LapCheckBox", true);
        foreach (var line in new[] { "SM;2000", "SB;800", "SM;2000" })
            controller.Send(line);
        WaitForLaps("1");

        // A further brake part is no second straight, even one as long as the straight.
        foreach (var line in new[] { "SM;2000", "SB;800", "SB;2000" })
            controller.Send(line);
        // The pause gives a lap that should not count time to show before the count is checked.
        Thread.Sleep(500);
        Assert.Equal("1", TheApp.Text(page, "DataEntry4"));
        controller.Send("SM;2000");
        WaitForLaps("2");

        foreach (var line in new[] { "SM;2000", "SB;1500", "SB;800", "SM;2000" })
            controller.Send(line);
        // The pass with SB;1500 gives no lap; counting resumes only after a matching SB;800 and
        // SM;2050.
        Thread.Sleep(500);
        Assert.Equal("2", TheApp.Text(page, "DataEntry4"));
        controller.Send("SB;800");
        controller.Send("SM;2050");
        WaitForLaps("3");
    }

    [Fact]
    public void SaveOfTextThatIsNoNumberStoresTheFallback()
    {
        Save("abc", "10");
        var config = ConfigManager.LoadConfig();
        // A MinLapDur of abc is saved as 0 rather than refused.
        Assert.Equal((0, 0, 20), (config.MinTime, config.pathPoints, config.Tolerance));
    }

    [Fact]
    public void ExportSharesTheLogOfTheEvents()
    {
        Check("LapCheckLong", true);
        // In long mode the event line is added to log.xml in the data folder, and Export passes
        // that file to the share sheet.
        controller.Send("SB;777");
        var log = Path.Combine(TheApp.Data, "log.xml");
        TheApp.Eventually(() => File.Exists(log) && File.ReadAllText(log).Contains("SB;777"), "the logged event");
        int output = TheApp.Output.Count;
        Click("ExportLog");
        Assert.Contains("Share: Log Export: " + log, TheApp.Output.Since(output));
    }
}
