/*
 * Drives SRStimePage over UDP. The SrsTimePage fixture opens the page once for the class and sets
 * its two lanes to 7 and 3. Each test sends "L;" lines to port 5000 of this machine and waits for
 * the lane fields to change. Lane 7 fills the fields ending in 1, and lane 3 fills those ending in
 * 2. What the page speaks is read back from the recorded console lines that start with "Speak".
 * UdpServicesTests checks UdpBroadcastService against UdpReceiver on port 5001.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CoSApp.Services;
using Xunit;

namespace CoSApp.Tests;

/// <summary>SRStimePage as MainPage pushes it, open for the whole class.</summary>
public sealed class SrsTimePage : IDisposable
{
    public readonly SRStimePage Page = TheApp.Open<SRStimePage>("SRStPage");

    public SrsTimePage()
    {
        TheApp.OnMain(() =>
        {
            Page.FindByName<Entry>("Lane1").Text = "7";
            Page.FindByName<Entry>("Lane2").Text = "3";
        });
        // The page binds its port on a task of its own: send until it shows.
        for (int i = 0; i < 50 && TheApp.Text(Page, "Tot1") != "1"; i++)
        {
            SrsTimePage.Send("L;7;1;1.0;0");
            Thread.Sleep(100);
        }
    }

    public static void Send(string message)
    {
        // Uses a new client for each message and disposes it after the send.
        using var udp = new UdpClient();
        var bytes = Encoding.UTF8.GetBytes(message);
        udp.Send(bytes, bytes.Length, "127.0.0.1", 5000);
    }

    /// <summary>
    /// Close waits for a quiet wire and for the main thread before it pops the page.
    /// </summary>
    public void Dispose() => TheApp.Close();
}

/// <summary>Lane times sent to the page on UDP port 5000 of this machine.</summary>
public class SrsTimePageTests(SrsTimePage fixture) : IClassFixture<SrsTimePage>
{
    private readonly SRStimePage page = fixture.Page;

    /// <summary>
    /// Counting from mark keeps lines spoken by earlier tests out of the check.
    /// </summary>
    private static List<string> Spoken(int mark) => TheApp.Output.Since(mark).Where(l => l.StartsWith("Speak")).ToList();

    [Fact]
    public void OwnLaneWithABestIsShownAndSpoken()
    {
        int mark = TheApp.Output.Count;
        SrsTimePage.Send("L;7;12;9.345;1");
        TheApp.Eventually(() => TheApp.Text(page, "Tot1") == "12", "lane 7");
        Assert.Equal(new[] { "9.345", "9.345" }, new[] { "Time1", "Best1" }.Select(n => TheApp.Text(page, n)));
        // The time is spoken as seconds and two decimals, so 9.345 becomes "9, 34", and the
        // trailing 1 adds Best.
        Assert.EndsWith("): 9, 34 Best", Spoken(mark).Single());
    }

    [Fact]
    public void OtherLaneIsSpokenWithItsNumber()
    {
        int mark = TheApp.Output.Count;
        SrsTimePage.Send("L;3;5;8.123;0");
        TheApp.Eventually(() => TheApp.Text(page, "Tot2") == "5", "lane 3");
        Assert.Equal("8.123", TheApp.Text(page, "Time2"));
        // Another lane is spoken with its number first, as in "3, 8, 12" for lane 3 and 8.123.
        Assert.EndsWith("): 3, 8, 12", Spoken(mark).Single());
    }

    [Fact]
    public void ShortMessageChangesNothingAndOneDecimalIsShownButNotSpoken()
    {
        int mark = TheApp.Output.Count;
        string before = TheApp.Text(page, "Tot2");
        // This message has only four fields, so the page ignores it and Tot2 keeps its value.
        SrsTimePage.Send("L;3;99;1.23");
        SrsTimePage.Send("L;7;14;9.5;0");
        TheApp.Eventually(() => TheApp.Text(page, "Tot1") == "14", "lane 7");
        Assert.Equal("9.5", TheApp.Text(page, "Time1"));
        Assert.Equal(before, TheApp.Text(page, "Tot2"));
        Assert.Empty(Spoken(mark));
    }

    [Fact]
    public void LaneTimesArriveWhenThePageIsShownAgain()
    {
        TheApp.AwayAndBack();
        // Resends until the count shows, as the fixture does, now that the page has been covered
        // and shown again.
        for (int i = 0; i < 50 && TheApp.Text(page, "Tot1") != "21"; i++)
        {
            SrsTimePage.Send("L;7;21;1.0;0");
            Thread.Sleep(100);
        }
        Assert.Equal("21", TheApp.Text(page, "Tot1"));
    }

    [Fact]
    public void SlidersSetTheSpeedAndPitchOfTheTestSample()
    {
        var sliders = TheApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Slider>().ToList());
        TheApp.OnMain(() =>
        {
            sliders[0].Value = 14.6;
            sliders[1].Value = 12.2;
        });
        // The labels show the rounded values, and the speed slider itself snaps to 15.
        Assert.Equal(new[] { "15", "12" }, TheApp.OnMain(() => new[] { page.FindByName<Label>("Speed").Text, page.FindByName<Label>("Spitch").Text }));
        Assert.Equal(15, TheApp.OnMain(() => sliders[0].Value));

        int mark = TheApp.Output.Count;
        TheApp.OnMain(() => page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Test").SendClicked());
        // The sample is spoken with the slider values divided by ten: 15 gives rate 1.5 and 12
        // gives pitch 1.2.
        Assert.Equal("Speak (rate 1.5, pitch 1.2): ,  11, 01, Best", Spoken(mark).Single());
    }
}

public class UdpServicesTests
{
    [Fact]
    public async Task BroadcastServicePointedAtThisMachineReachesAReceiver()
    {
        var received = new TaskCompletionSource<string>();
        var receiver = new UdpReceiver();
        // Uses TrySetResult because several sends may arrive, and only the first result counts.
        receiver.Start(5001, message => received.TrySetResult(message));
        try
        {
            var sender = new UdpBroadcastService { Port = 5001, Address = IPAddress.Loopback };
            // The receiver binds its port on a task of its own: send until it has.
            for (int i = 0; i < 50 && !received.Task.IsCompleted; i++)
            {
                await sender.SendStringAsync("L;1;2;3.456;0");
                await Task.Delay(100);
            }
            Assert.Equal("L;1;2;3.456;0", await received.Task);
        }
        finally
        {
            receiver.Stop();
        }
    }
}
