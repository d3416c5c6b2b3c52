/*
 * Checks that ConfigManager keeps its settings in config.xml in the app's data folder: SaveConfig
 * followed by LoadConfig gives back what was saved, and a missing or unreadable file gives the
 * defaults, with MinTime 9000, pathPoints 2 and Tolerance 0.
 */
using Xunit;

namespace CoSApp.Tests;

public class ConfigManagerTests
{
    private readonly string path = Path.Combine(TheApp.Data, "config.xml");

    [Fact]
    public void MissingConfigIsWrittenWithTheDefaults()
    {
        // Deleting first makes LoadConfig take its missing-file path, so the defaults it returns
        // are also written out as a new file.
        File.Delete(path);
        var config = ConfigManager.LoadConfig();
        Assert.Equal((9000, 2, 0), (config.MinTime, config.pathPoints, config.Tolerance));
        Assert.Equal(new long[] { 0, 0 }, config.TMax);
        // A second load reads the file that the first load wrote, and it must still give the
        // default MinTime.
        Assert.Equal(9000, ConfigManager.LoadConfig().MinTime);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void SavedConfigIsReadBack()
    {
        // TMax and TMid are filled by collection initializers, which add to the lists that
        // Settings already holds; the 0 in TMid must survive the round trip.
        Assert.True(ConfigManager.SaveConfig(new Settings { MinTime = 1234, Tolerance = 15, pathPoints = 2, TMax = { 2000, 2100 }, TMid = { 800, 0 } }));
        var config = ConfigManager.LoadConfig();
        Assert.Equal((1234, 15, 2), (config.MinTime, config.Tolerance, config.pathPoints));
        Assert.Equal(new long[] { 2000, 2100 }, config.TMax);
        Assert.Equal(new long[] { 800, 0 }, config.TMid);
    }

    [Fact]
    public void UnreadableConfigGivesTheDefaults()
    {
        Directory.CreateDirectory(TheApp.Data);
        // Text that is not XML stands for a corrupt file, which must give the defaults rather than
        // an exception.
        File.WriteAllText(path, "not a config");
        Assert.Equal(9000, ConfigManager.LoadConfig().MinTime);
    }
}
