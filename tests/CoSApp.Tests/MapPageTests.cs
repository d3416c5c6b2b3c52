/*
 * Tests MapPage. The page shows the four spline gains as sliders, draws the curve and shows the
 * total in TotSp. It sends the points as set_05 lines and switches the live potentiometer frame
 * with set_00. Each test opens the page on a connected controller and waits for the getsys answer
 * to show, and Dispose closes the page.
 */
using OxyPlot.Maui.Skia;
using OxyPlot.Series;
using Xunit;

namespace CoSApp.Tests;

/// <summary>MapPage as MainPage pushes it, with the controller on the wire.</summary>
public class MapPageTests : IDisposable
{
    private readonly Controller controller = Controller.Connected();
    private readonly MapPage page;
    /// <summary>
    /// Kept so that a test can check every line sent since the page opened, the opening getsys
    /// included.
    /// </summary>
    private readonly int opened;

    public MapPageTests()
    {
        opened = controller.Received.Count;
        page = TheApp.Open<MapPage>("MapPage");
        controller.Expect(opened, "getsys");
        Controller.Quiet();
        TheApp.Eventually(() => TheApp.Text(page, "TotSp") == "130%", "the map");
    }

    public void Dispose() => TheApp.Close();

    private List<Slider> Sliders => TheApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Slider>().ToList());

    [Fact]
    public void ReadFillsTheSlidersAndTheCurve()
    {
        var sliders = Sliders;
        Assert.Equal(new[] { 100.0, 120, 140, 160 }, TheApp.OnMain(() => sliders.Select(s => s.Value).ToList()));
        Assert.Equal(3, TheApp.OnMain(() => page.FindByName<Picker>("comboBoxPicker").SelectedIndex));
        var map = TheApp.OnMain(() => page.FindByName<PlotView>("PlotView").Model.Series.OfType<LineSeries>().Single(s => s.Title == "Map").Points.Last());
        // The last point of the Map line is the curve's height at the end of the travel, built
        // from the read gains as Plotting.UpdatePlots sums gain / 100 over each segment.
        Assert.Equal(1292.8, map.Y, 3);

        int mark = controller.Received.Count;
        TheApp.OnMain(() => page.FindByName<Button>("MapRead").SendClicked());
        controller.Expect(mark, "getsys");
        // Reading the map, whether on opening or through MapRead, must never echo a set_04 line
        // back.
        Assert.DoesNotContain(controller.Received.Skip(opened), line => line.StartsWith("set_04="));
    }

    [Fact]
    public void SliderReleaseSendsThePointsAndSaveStoresThem()
    {
        int mark = controller.Received.Count;
        var slider = Sliders[0];
        TheApp.OnMain(() =>
        {
            // The points go out when the drag completes: the four gains, then 0. TotSp then falls
            // from 130% to 117%.
            slider.Value = 50;
            ((ISliderController)slider).SendDragCompleted();
        });
        controller.Expect(mark, "set_05=50;120;140;160;0");
        Assert.Equal("117%", TheApp.Text(page, "TotSp"));

        TheApp.OnMain(() => page.FindByName<Button>("MapSendSave").SendClicked());
        // MapSendSave sends the same points with 1 in place of the final 0.
        controller.Expect(mark, "set_05=50;120;140;160;0", "set_05=50;120;140;160;1");
    }

    [Fact]
    public void PotentiometersShowTheFrameUntilANewMapIsChosen()
    {
        int mark = controller.Received.Count, output = TheApp.Output.Count;
        // Ticking the box sends set_00=1, after which live frames fill the entries.
        TheApp.OnMain(() => page.FindByName<CheckBox>("potCheckBox").IsChecked = true);
        controller.Expect(mark, "set_00=1");
        controller.Send(Controller.Frame);
        TheApp.Eventually(() => TheApp.Text(page, "DataEntry2") == "90", "the frame");
        Assert.Equal(new[] { "120", "30" }, new[] { "DataEntry1", "DataEntry3" }.Select(n => TheApp.Text(page, n)));

        // Picking another map first turns the live view off with set_00=0, then sends set_04 and
        // reads back, and it unticks the box.
        TheApp.OnMain(() => page.FindByName<Picker>("comboBoxPicker").SelectedIndex = 6);
        controller.Expect(mark, "set_00=1", "set_00=0", "set_04=06", "getsys");
        Assert.False(TheApp.OnMain(() => page.FindByName<CheckBox>("potCheckBox").IsChecked));
        Assert.Contains("Toast: map changed", TheApp.Output.Since(output));
    }

    [Fact]
    public void PollingGoesOnWhenThePageIsShownAgain()
    {
        // After leaving and coming back, the page must still take in frames.
        TheApp.AwayAndBack();
        controller.Send(Controller.Frame);
        TheApp.Eventually(() => TheApp.Text(page, "DataEntry2") == "90", "the frame");
    }
}
