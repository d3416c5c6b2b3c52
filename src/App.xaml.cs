/*
 * Sets up the app: forces the dark theme, attaches two process-wide error handlers, starts the USB
 * monitor and opens an AppShell window. Both handlers show the exception text in an alert on the
 * first window's page and show nothing if no page exists yet.
 */
using CoSApp.Services;

namespace CoSApp;

public partial class App : Application
{
    public App(IUsbService usbService)
    {
     Application.Current.UserAppTheme = AppTheme.Dark;

        InitializeComponent();
        // Can fire on any thread, so the alert is marshalled to the main thread.
        AppDomain.CurrentDomain.UnhandledException += async (s, e) =>
        {
            var msg = e.ExceptionObject?.ToString() ?? "Unknown error";
            var page = Application.Current.Windows.FirstOrDefault()?.Page;
            if (page is not null)
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await page.DisplayAlert("Unhandled Exception", msg, "OK");
                });
        };

        TaskScheduler.UnobservedTaskException += async (s, e) =>
        {
            // Marking the exception observed stops it from being escalated further. It is done
            // before the first await, while the event is still being raised.
            e.SetObserved();
            var msg = e.Exception?.ToString() ?? "Unknown task error";
            var page = Application.Current.Windows.FirstOrDefault()?.Page;
            if (page is not null)
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await page.DisplayAlert("Task Exception", msg, "OK");
                });
        };
        // Started only after both handlers are attached.
        usbService.StartMonitor();
    }
    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }
}
