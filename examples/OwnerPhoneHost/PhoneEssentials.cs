/*
 * Install has to run before anything reads Preferences, AppInfo, FileSystem or MainThread, because
 * each static facade is pointed at its replacement only here, through reflection on non-public
 * static members. If such a member were missing, GetMethod would give null and the ! would turn
 * that into a NullReferenceException. The dispatcher provider hands the same dispatcher to every
 * thread.
 */
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace OwnerPhoneHost;

/// <summary>
/// The host's part that a phone's platform does: it gives MAUI's Essentials (Preferences, AppInfo,
/// MainThread, FileSystem) their implementations through MAUI's own internal setters, and the
/// dispatcher that pages need. Preferences live in memory, files in the given folder, and
/// main-thread work runs at once on the calling thread.
/// </summary>
public static class PhoneEssentials
{
    public static void Install(string dataDirectory, string version)
    {
        // Created up front because HostFileSystem only combines paths and never creates folders.
        Directory.CreateDirectory(Path.Combine(dataDirectory, "cache"));
        Set(typeof(Preferences), "SetDefault", new MemoryPreferences());
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo(version));
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDirectory));
        // The first delegate says the caller is always on the main thread, and the second runs the
        // action inline, so main-thread work runs on whatever thread asks for it.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);
        DispatcherProvider.SetCurrent(new HostDispatcherProvider());
    }

    private static void Set(Type essential, string setter, object implementation) =>
        essential.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    private sealed class MemoryPreferences : IPreferences
    {
        /// <summary>
        /// Keys pair the shared-container name with the key, so one key under different sharedName
        /// values makes separate entries; null is the default container.
        /// </summary>
        private readonly Dictionary<(string?, string), object?> values = new();

        public bool ContainsKey(string key, string? sharedName = null) { lock (values) return values.ContainsKey((sharedName, key)); }

        public void Remove(string key, string? sharedName = null) { lock (values) values.Remove((sharedName, key)); }

        public void Clear(string? sharedName = null)
        {
            lock (values)
                foreach (var k in values.Keys.Where(k => k.Item1 == sharedName).ToList()) values.Remove(k);
        }

        public void Set<T>(string key, T value, string? sharedName = null) { lock (values) values[(sharedName, key)] = value; }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            // The default comes back both when the key is absent and when the stored value has
            // another type; for example, a value set as int and read as string gives defaultValue.
            lock (values) return values.TryGetValue((sharedName, key), out var v) && v is T t ? t : defaultValue;
        }
    }

    private sealed class HostAppInfo(string version) : IAppInfo
    {
        public string PackageName => "tj.melvivik.plumber.owner";
        public string Name => "PLUMBER";
        public string VersionString => version;
        public Version Version => Version.Parse(version);
        /// <summary>
        /// With "1.0.0", Version.Build is 0, so this returns "0"; a two-part version such as "1.0"
        /// gives Build −1 and so "-1".
        /// </summary>
        public string BuildString => Version.Build.ToString();
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    private sealed class HostFileSystem(string root) : IFileSystem
    {
        public string CacheDirectory => Path.Combine(root, "cache");
        public string AppDataDirectory => root;
        /// <summary>
        /// Package files are read from the same folder that AppDataDirectory returns.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(root, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(root, filename)));
    }

    private sealed class HostDispatcherProvider : IDispatcherProvider
    {
        private readonly HostDispatcher dispatcher = new();

        public IDispatcher GetForCurrentThread() => dispatcher;
    }

    private sealed class HostDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            // The action runs through ContinueWith once the delay ends, with no return to the
            // calling thread.
            _ = Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => new HostTimer();
    }

    private sealed class HostTimer : IDispatcherTimer
    {
        private Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        /// <summary>
        /// Start does nothing while a timer exists. Interval and IsRepeating are read only here, so
        /// a change takes effect only after Stop and Start. A one-shot timer stops itself before
        /// raising Tick, so IsRunning is already false inside the handler.
        /// </summary>
        public void Start() => timer ??= new Timer(_ =>
        {
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
