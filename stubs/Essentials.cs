// Stand-ins for the Android side of MAUI Essentials: on plain net10.0 these members throw
// NotImplementedInReferenceAssemblyException. Compiled into the app under the same full names,
// they take the place of MAUI's (CS0436 is silenced in CoSApp.csproj).
using System.Collections.Concurrent;

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>The UI thread: one thread that runs the posted actions in order.</summary>
    public static class MainThread
    {
        private static readonly BlockingCollection<Action> queue = new();
        private static Thread? thread;

        public static bool IsMainThread => Thread.CurrentThread == thread;

        /// <summary>Starts the main thread; it runs until the process ends.</summary>
        internal static void Start()
        {
            thread = new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception ex) { Console.WriteLine(ex); }
                }
            }) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        internal static void Post(Action action) => queue.Add(action);

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                Post(action);
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> function)
        {
            var done = new TaskCompletionSource();
            BeginInvokeOnMainThread(async () =>
            {
                try { await function(); done.SetResult(); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task;
        }
    }

    public class AppInfo
    {
        public static AppInfo Current { get; } = new AppInfo();

        public string VersionString => typeof(AppInfo).Assembly.GetName().Version!.ToString(2);
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        /// <summary>The folder that the setting COSA_DATA names, else CoSApp in the user's local data folder.</summary>
        public static string AppDataDirectory => Directory.CreateDirectory(Environment.GetEnvironmentVariable("COSA_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoSApp")).FullName;
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    /// <summary>Prints the file that the share sheet would offer.</summary>
    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            Console.WriteLine($"Share: {request.Title}: {request.File!.FullPath}");
            return Task.CompletedTask;
        }
    }
}
