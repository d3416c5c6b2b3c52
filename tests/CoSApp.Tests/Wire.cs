using System.Diagnostics;
using System.Text;
using CoSApp;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("CoSApp.Tests.StartFirst", "CoSApp.Tests")]

namespace CoSApp.Tests;

/// <summary>
/// Runs StartTests first: it needs the app as it starts, with nothing plugged and nothing spoken yet.
/// </summary>
public class StartFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName.EndsWith(".StartTests") ? 0 : 1);
}

/// <summary>
/// The app as the host starts it, once for all tests, with its data folder and wire in a
/// temporary folder, and what it prints recorded.
/// </summary>
public static class TheApp
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("cosapp").FullName;
    public static readonly string Data = Path.Combine(Folder, "data");
    public static readonly Recorder Output = new();
    private static readonly Lazy<MainPage> mainPage = new(() =>
    {
        Console.SetOut(Output);
        return AndroidHost.Start();
    });

    static TheApp()
    {
        // The tests block pool threads while they wait; the app's loops must not wait for more.
        ThreadPool.SetMinThreads(32, 32);
        Environment.SetEnvironmentVariable("COSA_PORT", Path.Combine(Folder, "cosa"));
        Environment.SetEnvironmentVariable("COSA_DATA", Data);
    }

    public static MainPage MainPage => mainPage.Value;

    /// <summary>Runs on the app's main thread and returns the result.</summary>
    public static T OnMain<T>(Func<T> function) => MainPage.Dispatcher.DispatchAsync(function).Result;

    public static void OnMain(Action action) => MainPage.Dispatcher.DispatchAsync(action).Wait();

    public static void Eventually(Func<bool> condition, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > 8000)
                throw new XunitException("Timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }

    /// <summary>Pushes the page that the named button of MainPage opens and returns it.</summary>
    public static T Open<T>(string button) where T : Page
    {
        OnMain(() => MainPage.FindByName<Button>(button).SendClicked());
        Eventually(() => OnMain(() => MainPage.Navigation.NavigationStack.LastOrDefault() is T), typeof(T).Name);
        return (T)OnMain(() => MainPage.Navigation.NavigationStack.Last());
    }

    /// <summary>Goes back once the page has handled what came over the wire.</summary>
    public static void Close()
    {
        Controller.Quiet();
        OnMain(() => MainPage.Navigation.PopAsync()).Wait();
    }

    /// <summary>Covers the page on top with another one for a moment, and goes back to it.</summary>
    public static void AwayAndBack()
    {
        OnMain(() => MainPage.Navigation.PushAsync(new ContentPage())).Wait();
        Thread.Sleep(100);
        Close();
    }

    public static string Text(Element page, string name) => OnMain(() => page.FindByName<InputView>(name).Text);
}

/// <summary>Keeps each line the app prints.</summary>
public class Recorder : TextWriter
{
    private readonly List<string> lines = new();
    public override Encoding Encoding => Encoding.UTF8;
    public override void WriteLine(string value)
    {
        lock (lines)
            lines.Add(value);
    }
    public int Count { get { lock (lines) return lines.Count; } }
    public List<string> Since(int mark) { lock (lines) return lines.Skip(mark).ToList(); }
}

/// <summary>
/// A socat wire that the test plays as the controller: it answers help with its banner and
/// getsys with the sample settings, and keeps each line it receives.
/// </summary>
public sealed class Controller : IDisposable
{
    public const string Extended = "* CoSA - r.1.0 -1ABC";
    public const string Base = "* CoSA - r.1.0 -0ABC";
    public const string Settings = "getSys=0100;0900;0000;0000;0000;0001;0003;0100;0120;0140;0160;1.5;0000;0001;0004;0050;FW12;0000";
    public const string Frame = "<S>;0512;0001;0002;0300;00001234;0001;0120;0040;0030;100;0000;<E>";

    private static Controller plugged;
    private static long lastLine;

    static Controller() => AppDomain.CurrentDomain.ProcessExit += (s, e) => plugged?.Dispose();
    private readonly string banner;
    private readonly Process socat;
    private readonly FileStream input, output;
    private readonly List<string> received = new();

    private Controller(string banner)
    {
        string cosa = Path.Combine(TheApp.Folder, "cosa"), end = Path.Combine(TheApp.Folder, "peer");
        socat = Process.Start("socat", $"pty,raw,echo=0,link={cosa} pty,raw,echo=0,link={end}");
        TheApp.Eventually(() => File.Exists(cosa) && File.Exists(end), "the socat wire");
        this.banner = banner;
        input = new FileStream(end, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        output = new FileStream(end, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        new Thread(() =>
        {
            var reader = new StreamReader(input, Encoding.ASCII);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (received)
                        received.Add(line);
                    Interlocked.Exchange(ref lastLine, Environment.TickCount64);
                    if (line == "help")
                        Send(banner);
                    else if (line == "getsys")
                        Send(Settings);
                }
            }
            catch (IOException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Unplugs any wire, plugs a new one and waits for the app's state.</summary>
    public static Controller Plug(string banner)
    {
        var mainPage = TheApp.MainPage;
        if (plugged != null)
        {
            plugged.Dispose();
            TheApp.Eventually(() => TheApp.Text(mainPage, "FwVersion") == "", "the unplug");
        }
        plugged = new Controller(banner);
        var state = banner == Extended ? " r.1.0  - Extended" : " r.1.0  - Base";
        TheApp.Eventually(() => TheApp.Text(mainPage, "FwVersion") == state, state);
        return plugged;
    }

    /// <summary>The plugged controller with the extended banner, plugged first if there is none.</summary>
    public static Controller Connected() => plugged?.banner == Extended ? plugged : Plug(Extended);

    public List<string> Received { get { lock (received) return received.ToList(); } }

    public void Send(string line)
    {
        var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
        lock (output)
            output.Write(bytes);
        Interlocked.Exchange(ref lastLine, Environment.TickCount64);
    }

    /// <summary>
    /// Waits, as a person would before the next tap, until no line has crossed the wire for a
    /// moment and the app's main thread has handled what came over it.
    /// </summary>
    public static void Quiet()
    {
        TheApp.Eventually(() => Environment.TickCount64 - Interlocked.Read(ref lastLine) > 200, "a quiet wire");
        TheApp.OnMain(() => { });
    }

    /// <summary>Waits for these lines to arrive in this order after the first `from` lines.</summary>
    public void Expect(int from, params string[] lines)
    {
        TheApp.Eventually(() =>
        {
            int found = 0;
            foreach (var line in Received.Skip(from))
                if (found < lines.Length && line == lines[found])
                    found++;
            return found == lines.Length;
        }, string.Join(", ", lines));
    }

    public void Dispose()
    {
        Process.Start("kill", socat.Id.ToString()).WaitForExit();
        socat.WaitForExit();
        input.Dispose();
        output.Dispose();
        if (plugged == this)
            plugged = null;
    }
}
