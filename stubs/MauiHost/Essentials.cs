// Stand-in for MAUI Essentials on a machine without MAUI: the members the app calls, doing the real work here
// (files in the data folder, the machine's network state, the browser that shows the app).
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.Storage
{
    /// <summary>
    /// Stands in for MAUI Essentials without MAUI. Preferences and secure storage live as JSON
    /// files in one data folder. Device, network and app details come from the host machine, and
    /// files, links and shares go to the browser that shows the app. Unlike MAUI, a damaged store
    /// file reads as empty, and the next write then replaces it.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>The data folder: PELVAZA_DATA_DIR when set (runs and tests start from a fresh one), else the user's data folder.</summary>
        public static string AppDataDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("PELVAZA_DATA_DIR");
                if (string.IsNullOrWhiteSpace(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PelvaZa");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string CacheDirectory
        {
            get
            {
                var dir = Path.Combine(AppDataDirectory, "cache");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Files shipped with the app (Resources/Raw) lie beside the program.</summary>
        public static Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>A JSON file of keys and values in the data folder.</summary>
    internal sealed class JsonFileStore(string fileName)
    {
        readonly object _gate = new();

        string FilePath => Path.Combine(FileSystem.AppDataDirectory, fileName);

        JsonObject Load()
        {
            try { return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new() : new(); }
            catch (JsonException) { return new(); }
        }

        public T Get<T>(string key, T defaultValue)
        {
            lock (_gate)
            {
                var node = Load()[key];
                if (node is null) return defaultValue;
                try { return node.Deserialize<T>() ?? defaultValue; }
                catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return defaultValue; }
            }
        }

        public void Set<T>(string key, T value)
        {
            lock (_gate)
            {
                var all = Load();
                if (value is null) all.Remove(key); else all[key] = JsonSerializer.SerializeToNode(value);
                File.WriteAllText(FilePath, all.ToJsonString());
            }
        }

        public bool Remove(string key)
        {
            lock (_gate)
            {
                var all = Load();
                var removed = all.Remove(key);
                if (removed) File.WriteAllText(FilePath, all.ToJsonString());
                return removed;
            }
        }

        public bool ContainsKey(string key) { lock (_gate) return Load().ContainsKey(key); }

        public void Clear() { lock (_gate) File.WriteAllText(FilePath, "{}"); }
    }

    public interface IPreferences
    {
        bool ContainsKey(string key, string? sharedName = null);
        void Remove(string key, string? sharedName = null);
        void Clear(string? sharedName = null);
        void Set<T>(string key, T value, string? sharedName = null);
        T Get<T>(string key, T defaultValue, string? sharedName = null);
    }

    public static class Preferences
    {
        /// <summary>
        /// Every sharedName argument is ignored, so all callers share the one preferences.json. In
        /// MAUI, a shared name selects a separate store.
        /// </summary>
        sealed class FilePreferences : IPreferences
        {
            readonly JsonFileStore _store = new("preferences.json");
            public bool ContainsKey(string key, string? sharedName = null) => _store.ContainsKey(key);
            public void Remove(string key, string? sharedName = null) => _store.Remove(key);
            public void Clear(string? sharedName = null) => _store.Clear();
            public void Set<T>(string key, T value, string? sharedName = null) => _store.Set(key, value);
            public T Get<T>(string key, T defaultValue, string? sharedName = null) => _store.Get(key, defaultValue);
        }

        public static IPreferences Default { get; } = new FilePreferences();

        public static bool ContainsKey(string key) => Default.ContainsKey(key);
        public static void Remove(string key) => Default.Remove(key);
        public static void Clear() => Default.Clear();
        public static string? Get(string key, string? defaultValue) => Default.Get(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Default.Get(key, defaultValue);
        public static int Get(string key, int defaultValue) => Default.Get(key, defaultValue);
        public static long Get(string key, long defaultValue) => Default.Get(key, defaultValue);
        public static double Get(string key, double defaultValue) => Default.Get(key, defaultValue);
        public static DateTime Get(string key, DateTime defaultValue) => Default.Get(key, defaultValue);
        public static void Set(string key, string? value) => Default.Set(key, value);
        public static void Set(string key, bool value) => Default.Set(key, value);
        public static void Set(string key, int value) => Default.Set(key, value);
        public static void Set(string key, long value) => Default.Set(key, value);
        public static void Set(string key, double value) => Default.Set(key, value);
        public static void Set(string key, DateTime value) => Default.Set(key, value);
    }

    public interface ISecureStorage
    {
        Task<string?> GetAsync(string key);
        Task SetAsync(string key, string value);
        bool Remove(string key);
        void RemoveAll();
    }

    /// <summary>Kept in a file of the data folder, beside the preferences: this machine has no key store.</summary>
    public static class SecureStorage
    {
        sealed class FileSecureStorage : ISecureStorage
        {
            /// <summary>
            /// Values are written to this file as plain JSON text. MAUI's SecureStorage encrypts
            /// them with the platform's protected storage.
            /// </summary>
            readonly JsonFileStore _store = new("secure_storage.json");
            public Task<string?> GetAsync(string key) => Task.FromResult(_store.Get<string?>(key, null));
            public Task SetAsync(string key, string value) { _store.Set(key, value); return Task.CompletedTask; }
            public bool Remove(string key) => _store.Remove(key);
            public void RemoveAll() => _store.Clear();
        }

        public static ISecureStorage Default { get; } = new FileSecureStorage();
        public static Task<string?> GetAsync(string key) => Default.GetAsync(key);
        public static Task SetAsync(string key, string value) => Default.SetAsync(key, value);
        public static bool Remove(string key) => Default.Remove(key);
    }

    public class FileBase
    {
        public FileBase(string fullPath, string? contentType = null)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
            ContentType = contentType ?? "application/octet-stream";
        }

        public string FullPath { get; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public virtual Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult(string fullPath, string? contentType = null) : FileBase(fullPath, contentType);

    public class FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes)
    {
        public static readonly FilePickerFileType Images = new(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            [DevicePlatform.WinUI] = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"],
        });

        public IEnumerable<string> Value => fileTypes.TryGetValue(DevicePlatform.WinUI, out var v) ? v : [];
    }

    public class PickOptions
    {
        public string? PickerTitle { get; set; }
        public FilePickerFileType? FileTypes { get; set; }
    }

    public interface IFilePicker
    {
        Task<FileResult?> PickAsync(PickOptions? options = null);
    }

    /// <summary>The browser that shows the app opens its own file dialog; the picked file is copied into the cache folder.</summary>
    public static class FilePicker
    {
        sealed class BrowserFilePicker : IFilePicker
        {
            public Task<FileResult?> PickAsync(PickOptions? options = null) => BrowserBridge.PickFileAsync(options);
        }

        public static IFilePicker Default { get; } = new BrowserFilePicker();
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Android { get; } = new("Android");
        public static DevicePlatform iOS { get; } = new("iOS");
        public static DevicePlatform MacCatalyst { get; } = new("MacCatalyst");
        public static DevicePlatform WinUI { get; } = new("WinUI");
        public static DevicePlatform Unknown { get; } = new("Unknown");
        public override string ToString() => Name;
    }

    public enum DeviceIdiom { Desktop }

    public interface IDeviceInfo
    {
        DevicePlatform Platform { get; }
        string Model { get; }
        string Manufacturer { get; }
        string Name { get; }
        string VersionString { get; }
    }

    /// <summary>Answers as the Windows head (WinUI) that this start stands for.</summary>
    public static class DeviceInfo
    {
        sealed class HostDeviceInfo : IDeviceInfo
        {
            public DevicePlatform Platform => DevicePlatform.WinUI;
            public string Model => Environment.MachineName;
            /// <summary>
            /// Manufacturer is always "PC" and Model is the machine name. In MAUI, both report the
            /// hardware's own manufacturer and model.
            /// </summary>
            public string Manufacturer => "PC";
            public string Name => Environment.MachineName;
            public string VersionString => Environment.OSVersion.VersionString;
        }

        public static IDeviceInfo Current { get; } = new HostDeviceInfo();
        public static DevicePlatform Platform => Current.Platform;
        public static string Model => Current.Model;
        public static string Manufacturer => Current.Manufacturer;
        public static string Name => Current.Name;
        public static string VersionString => Current.VersionString;
        public static DeviceIdiom Idiom => DeviceIdiom.Desktop;
    }
}

namespace Microsoft.Maui.Networking
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public class ConnectivityChangedEventArgs(NetworkAccess access) : EventArgs
    {
        public NetworkAccess NetworkAccess { get; } = access;
    }

    public interface IConnectivity
    {
        NetworkAccess NetworkAccess { get; }
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }

    /// <summary>The machine's network state: an interface that is up, other than loopback, counts as Internet.</summary>
    public static class Connectivity
    {
        sealed class HostConnectivity : IConnectivity
        {
            public HostConnectivity()
            {
                NetworkChange.NetworkAvailabilityChanged += (_, _) => ConnectivityChanged?.Invoke(this, new(NetworkAccess));
                NetworkChange.NetworkAddressChanged += (_, _) => ConnectivityChanged?.Invoke(this, new(NetworkAccess));
            }

            public NetworkAccess NetworkAccess
            {
                get
                {
                    try
                    {
                        return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                            n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                            ? NetworkAccess.Internet
                            : NetworkAccess.None;
                    }
                    catch (NetworkInformationException) { return NetworkAccess.Unknown; }
                }
            }

            public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
        }

        public static IConnectivity Current { get; } = new HostConnectivity();
        public static NetworkAccess NetworkAccess => Current.NetworkAccess;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add => Current.ConnectivityChanged += value;
            remove => Current.ConnectivityChanged -= value;
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>There is no UI thread here: work posted from a component runs on its renderer's dispatcher, other work runs at once.</summary>
    public static class MainThread
    {
        /// <summary>
        /// True on any thread that has a SynchronizationContext. MAUI answers true only on the UI
        /// thread.
        /// </summary>
        public static bool IsMainThread => SynchronizationContext.Current is not null;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (SynchronizationContext.Current is { } context) context.Post(_ => action(), null);
            else action();
        }

        /// <summary>
        /// These overloads always run the work at once on the caller's thread, even where
        /// BeginInvokeOnMainThread would post it. MAUI marshals such work to the UI thread.
        /// </summary>
        public static Task InvokeOnMainThreadAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => Task.FromResult(func());
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => funcTask();
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => funcTask();
    }

    public interface IAppInfo
    {
        string Name { get; }
        string PackageName { get; }
        string VersionString { get; }
        Version Version { get; }
        string BuildString { get; }
        void ShowSettingsUI();
    }

    /// <summary>The version of the program that started (its assembly version: display version and build number).</summary>
    public static class AppInfo
    {
        sealed class HostAppInfo : IAppInfo
        {
            static Assembly App => Assembly.GetEntryAssembly() ?? typeof(HostAppInfo).Assembly;
            public string Name => App.GetName().Name ?? "";
            public string PackageName => Name;
            public Version Version => App.GetName().Version ?? new Version(1, 0);
            public string VersionString => $"{Version.Major}.{Version.Minor}";
            public string BuildString => Math.Max(Version.Build, 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            /// <summary>
            /// Does nothing. In MAUI, this opens the app's settings page.
            /// </summary>
            public void ShowSettingsUI() { }
        }

        public static IAppInfo Current { get; } = new HostAppInfo();
        public static string VersionString => Current.VersionString;
        public static string BuildString => Current.BuildString;
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

    /// <summary>Granted as on Windows: the browser asks the user for the camera and the microphone itself.</summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);
            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public class Camera : BasePermission;
        public class Microphone : BasePermission;
        public class StorageRead : BasePermission;
        public class StorageWrite : BasePermission;
        public class LocationWhenInUse : BasePermission;

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => new TPermission().RequestAsync();
    }

    public interface ILauncher
    {
        Task<bool> OpenAsync(Uri uri);
        Task<bool> OpenAsync(string uri);
        Task<bool> CanOpenAsync(Uri uri);
    }

    /// <summary>Opens the address in the browser that shows the app.</summary>
    public static class Launcher
    {
        sealed class BrowserLauncher : ILauncher
        {
            public Task<bool> OpenAsync(Uri uri) => BrowserBridge.OpenAsync(uri.ToString());
            public Task<bool> OpenAsync(string uri) => BrowserBridge.OpenAsync(uri);
            /// <summary>
            /// Always true, whatever the scheme. MAUI checks whether something on the device can
            /// open the address.
            /// </summary>
            public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        }

        public static ILauncher Default { get; } = new BrowserLauncher();
        public static Task<bool> OpenAsync(Uri uri) => Default.OpenAsync(uri);
        public static Task<bool> OpenAsync(string uri) => Default.OpenAsync(uri);
    }
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public class ShareFile : Microsoft.Maui.Storage.FileBase
    {
        public ShareFile(string fullPath) : base(fullPath) { }
        public ShareFile(string fullPath, string contentType) : base(fullPath, contentType) { }
    }

    public class ShareFileRequest
    {
        public string? Title { get; set; }
        public ShareFile? File { get; set; }
    }

    public class ShareTextRequest
    {
        public string? Title { get; set; }
        public string? Text { get; set; }
        public string? Uri { get; set; }
    }

    public interface IShare
    {
        Task RequestAsync(ShareFileRequest request);
        Task RequestAsync(ShareTextRequest request);
    }

    /// <summary>The browser that shows the app opens the shared file (it can be viewed, printed or saved from there).</summary>
    public static class Share
    {
        sealed class BrowserShare : IShare
        {
            public Task RequestAsync(ShareFileRequest request)
                => request.File is null ? Task.CompletedTask : BrowserBridge.OpenAsync(BrowserBridge.ServeFile(request.File.FullPath, request.File.ContentType));

            /// <summary>
            /// Title and Text are ignored: only a non-empty Uri is opened, and otherwise nothing
            /// happens. MAUI shows the system share dialog with the text.
            /// </summary>
            public Task RequestAsync(ShareTextRequest request)
                => request.Uri is { Length: > 0 } uri ? BrowserBridge.OpenAsync(uri) : Task.CompletedTask;
        }

        public static IShare Default { get; } = new BrowserShare();
    }
}
