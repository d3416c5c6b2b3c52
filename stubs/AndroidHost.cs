// Stand-in for the Android host: what Android and MAUI's platform do before the first page shows.
// It starts the app on a main thread of its own and prints each page that Shell shows.

namespace CoSApp;

public static class AndroidHost
{
    private static Shell? shell;

    /// <summary>Starts the app once and returns the page that Shell shows first.</summary>
    public static MainPage Start()
    {
        if (shell == null)
        {
            MainThread.Start();
            DispatcherProvider.SetCurrent(new HostDispatcherProvider());
            MainThread.InvokeOnMainThreadAsync(() =>
            {
                var mauiApp = MauiProgram.CreateMauiApp();
                var context = new MauiContext(mauiApp.Services);
                var window = (Window)mauiApp.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(context));
                window.Handler = new WindowHandler(context);
                ((IWindow)window).Created();
                ((IWindow)window).Activated();
                var appShell = (Shell)window.Page!;
                appShell.Navigated += (s, e) => Console.WriteLine("Page: " + appShell.CurrentPage.GetType().Name);
                ((IShellContentController)appShell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
                shell = appShell;
                return Task.CompletedTask;
            }).Wait();
        }
        return (MainPage)shell!.CurrentPage;
    }

    public static void Main()
    {
        Start();
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Carries the MauiContext from which Shell creates its pages.</summary>
    private class WindowHandler(IMauiContext context) : IElementHandler
    {
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext MauiContext => context;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() { }
    }

    private class HostDispatcherProvider : IDispatcherProvider, IDispatcher
    {
        public IDispatcher? GetForCurrentThread() => this;
        public bool IsDispatchRequired => !MainThread.IsMainThread;
        public bool Dispatch(Action action)
        {
            MainThread.Post(action);
            return true;
        }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => MainThread.Post(action));
            return true;
        }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
