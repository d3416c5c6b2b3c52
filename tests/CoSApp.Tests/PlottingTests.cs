/*
 * Checks that Plotting fills its OxyPlot models. UpdatePlots draws the Map curve, the flat Sens
 * and Brake lines, and the Live and End markers. UpdateGroup keeps one high-low item per index in
 * a category chart. Each test builds its own Plotting and creates the models it reads before it
 * updates them.
 */
using CoSAclass;
using OxyPlot;
using OxyPlot.Series;
using Xunit;

namespace CoSApp.Tests;

public class PlottingTests
{
    [Fact]
    public void UpdatePlotsDrawsTheCurveOfTheSplinesAndTheLiveState()
    {
        var plots = new Plotting();
        plots.CreateModelLine();
        plots.CreateModelTime();
        plots.UpdatePlots(new[] { 0, 154, 512, 870 }, 100, 200, 50, 100, 90, 300, true, 512, -5, 2, 1234, false, 120);

        // Single throws when no series or more than one series has the title, so each lookup also
        // checks that the title is unique.
        LineSeries Line(PlotModel model, string title) => model.Series.OfType<LineSeries>().Single(s => s.Title == title);
        // The Map line passes through the four given x positions and adds a last point at x 1000.
        Assert.Equal(new[] { new DataPoint(0, 0), new DataPoint(154, 154), new DataPoint(512, 870), new DataPoint(870, 1049), new DataPoint(1000, 1179) },
            Line(plots.model, "Map").Points);
        Assert.All(Line(plots.model, "Sens").Points, p => Assert.Equal(90, p.Y));
        Assert.All(Line(plots.model, "Brake").Points, p => Assert.Equal(120, p.Y));
        var live = plots.model.Series.OfType<ScatterSeries>().Single(s => s.Title == "Live").Points.Single();
        Assert.Equal((512.0, 300.0), (live.X, live.Y));
        var end = plots.model.Series.OfType<ScatterSeries>().Single(s => s.Title == "End").Points.Single();
        Assert.Equal((1000.0, -5.0), (end.X, end.Y));
        Assert.Equal(new DataPoint(0, 300), Line(plots.modelTime, "Out").Points.Single());
    }

    [Fact]
    public void UpdateGroupSetsTheEntryItNamesAndLeavesTheOthers()
    {
        var plots = new Plotting();
        plots.CreateStatMax();
        plots.UpdateGroup(plots.StatMax, "Max", 0, 1000, 1100, 1200);
        plots.UpdateGroup(plots.StatMax, "Max", 2, 1800, 1900, 2100);
        // This is index 2 again, so the item is replaced rather than added, and only two items
        // remain.
        plots.UpdateGroup(plots.StatMax, "Max", 2, 1700, 1700, 2100);

        var items = ((HighLowSeries)plots.StatMax.Series.Single()).Items.OrderBy(i => i.X).ToList();
        Assert.Equal(new[] { (0.0, 1000.0, 1100.0, 1200.0), (2.0, 1700.0, 1700.0, 2100.0) }, items.Select(i => (i.X, i.Low, i.Close, i.High)));
        // The category label for index 2 reads "Max 3", one past the index.
        Assert.Equal("Max 3", ((OxyPlot.Axes.CategoryAxis)plots.StatMax.Axes[0]).Labels[2]);

        // PlotPage clears the series when a lap session starts.
        plots.StatMax.Series.Clear();
        plots.UpdateGroup(plots.StatMax, "Max", 1, 900, 950, 990);
        // After the clear, UpdateGroup makes a new series instead of failing on the missing one.
        Assert.Equal(1, ((HighLowSeries)plots.StatMax.Series.Single()).Items.Single().X);
    }
}
