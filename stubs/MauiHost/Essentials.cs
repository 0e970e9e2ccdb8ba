// Stand-in for MAUI's WinUI platform (the Linux start): the Essentials services that only the platform
// builds implement (AppInfo, FileSystem, Preferences, MainThread, DeviceInfo, FilePicker), written from what the app calls; not MAUI's code.
using System.Collections.Concurrent;
using System.Reflection;

namespace MauiHost;

static class Essentials
{
    /// <summary>
    /// Hands the implementations to Essentials through the internal setters the platform builds use.
    /// </summary>
    public static void Set(Assembly app, string appData, UiThread ui, Queue<string> answers)
    {
        Call(typeof(AppInfo), "SetCurrent", new HostAppInfo(app));
        Call(typeof(FileSystem), "SetCurrent", new HostFileSystem(appData));
        Call(typeof(Preferences), "SetDefault", new HostPreferences());
        Call(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => !ui.IsDispatchRequired), (Action<Action>)(a => ui.Dispatch(a)));
        Call(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Call(typeof(FilePicker), "SetDefault", new HostFilePicker(answers));
    }

    static void Call(Type type, string name, params object[] args) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
}

/// <summary>
/// The app's name is the ApplicationTitle its csproj writes into the assembly's metadata; the version is the assembly's.
/// </summary>
sealed class HostAppInfo(Assembly app) : IAppInfo
{
    public string PackageName => app.GetName().Name!;

    public string Name => app.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ApplicationTitle").Value!;

    public Version Version => app.GetName().Version!;

    public string VersionString => Version.ToString();

    public string BuildString => Version.Build.ToString();

    public void ShowSettingsUI()
    {
    }

    public AppTheme RequestedTheme => AppTheme.Light;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>
/// The host stands in for the WinUI platform, so it reports that platform (file type filters are read for it).
/// </summary>
sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "";

    public string Manufacturer => "";

    public string Name => Environment.MachineName;

    public string VersionString => Environment.OSVersion.VersionString;

    public Version Version => Environment.OSVersion.Version;

    public DevicePlatform Platform => DevicePlatform.WinUI;

    public DeviceIdiom Idiom => DeviceIdiom.Desktop;

    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>
/// App data in the given folder (made if missing); package files next to the host.
/// </summary>
sealed class HostFileSystem : IFileSystem
{
    public HostFileSystem(string appData)
    {
        AppDataDirectory = Directory.CreateDirectory(appData).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(appData, "Cache")).FullName;
    }

    public string AppDataDirectory { get; }

    public string CacheDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>
/// Preferences kept in memory for the run.
/// </summary>
sealed class HostPreferences : IPreferences
{
    readonly ConcurrentDictionary<(string?, string), object?> values = new();

    public bool ContainsKey(string key, string? sharedName) => values.ContainsKey((sharedName, key));

    public void Remove(string key, string? sharedName) => values.TryRemove((sharedName, key), out _);

    public void Clear(string? sharedName)
    {
        foreach (var key in values.Keys.Where(k => k.Item1 == sharedName))
            values.TryRemove(key, out _);
    }

    public void Set<T>(string key, T value, string? sharedName) => values[(sharedName, key)] = value;

    public T Get<T>(string key, T defaultValue, string? sharedName) =>
        values.TryGetValue((sharedName, key), out var value) && value is T found ? found : defaultValue;
}

/// <summary>
/// No file dialog here: the next supplied answer is the picked file's path, printed like the alerts; none is a cancel.
/// </summary>
sealed class HostFilePicker(Queue<string> answers) : IFilePicker
{
    public Task<FileResult?> PickAsync(PickOptions? options)
    {
        var path = answers.TryDequeue(out var answer) ? answer : null;
        Console.WriteLine($"File picker: {options?.PickerTitle} -> {path}");
        return Task.FromResult(path is null ? null : new FileResult(path));
    }

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options) =>
        await PickAsync(options) is { } file ? [file] : [];
}
