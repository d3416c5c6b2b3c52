using CoSApp.Services;

namespace CoSApp;

public static class MauiProgram
{
    /// <summary>
    /// What the Android host calls at start: App's constructor then starts the USB monitor, and
    /// Shell builds MainPage with the service through DI.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddSingleton<IUsbService, Platforms.Android.UsbService>();
        return builder.Build();
    }
}
