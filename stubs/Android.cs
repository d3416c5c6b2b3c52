// Stand-in for the Android API that the app calls (Mono.Android is only there with the Android
// workload, which these machines lack). Toast and speech print their text to standard output,
// one line each. As on Android, the speech engine is ready only once it has told its listener on
// the main thread, and drops text given before then.
using Android.Content;
using Android.OS;

namespace Android.App
{
    public static class Application
    {
        public static Context Context { get; } = new Context();
    }
}

namespace Android.Content
{
    public class Context { }
}

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast
    {
        private readonly string text;

        private Toast(string text) => this.text = text;

        public static Toast? MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => Console.WriteLine("Toast: " + text);
    }
}

namespace Android.Speech.Tts
{
    public enum QueueMode { Flush, Add }

    public enum OperationResult { Error = -1, Success = 0 }

    public class TextToSpeech
    {
        public interface IOnInitListener
        {
            void OnInit(OperationResult status);
        }

        private float rate = 1.0f;
        private float pitch = 1.0f;
        private bool ready;

        public TextToSpeech(Context context, IOnInitListener? listener)
            => Microsoft.Maui.ApplicationModel.MainThread.Post(() =>
            {
                ready = true;
                listener?.OnInit(OperationResult.Success);
            });

        public void SetSpeechRate(float speechRate) => rate = speechRate;

        public void SetPitch(float pitch) => this.pitch = pitch;

        public void Speak(string text, QueueMode queueMode, Bundle? parameters, string? utteranceId)
        {
            if (ready)
                Console.WriteLine(FormattableString.Invariant($"Speak (rate {rate}, pitch {pitch}): {text}"));
        }
    }
}

namespace Android.Hardware.Usb
{
    public class UsbDevice
    {
        public int DeviceId { get; init; }
        public string DeviceName { get; init; } = "";
        public string? ProductName { get; init; }
        public string? ManufacturerName { get; init; }
        public int VendorId { get; init; }
        public int ProductId { get; init; }
        public string? SerialNumber { get; init; }
        public int DeviceProtocol { get; init; }
        public int ConfigurationCount { get; init; }
        public int InterfaceCount { get; init; }
        public string Version { get; init; } = "";
    }
}

namespace Java.Lang
{
    public class Object { }
}
