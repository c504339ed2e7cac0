// Stand-ins for the device services the MAUI platform gives (Essentials): device information, secure storage,
// the app's folder, the clipboard and the file picker. They are plugged in through Essentials' own entry points.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace MauiPlatform;

/// <summary>WinUI unless ELLEVEX_PLATFORM=Android; the user's and the machine's names.</summary>
public sealed class DeviceInfoStandIn(DevicePlatform platform) : IDeviceInfo
{
    public string Model => Environment.MachineName;
    /// <summary>
    /// Fixed value in this stub, whereas MAUI reports the real device maker.
    /// </summary>
    public string Manufacturer => "Host";
    public string Name => Environment.UserName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => platform;
    public DeviceIdiom Idiom => platform == DevicePlatform.Android ? DeviceIdiom.Phone : DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>Keeps values in a JSON file in the app's data folder.</summary>
public sealed class SecureStorageStandIn(string file) : ISecureStorage
{
    private readonly object gate = new();

    /// <summary>
    /// Values are kept as plain JSON text in this stub, whereas MAUI's secure storage encrypts them
    /// with the platform's key store.
    /// </summary>
    private Dictionary<string, string> Load() =>
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))! : new();

    private void Save(Dictionary<string, string> values) => File.WriteAllText(file, JsonSerializer.Serialize(values));

    public Task<string?> GetAsync(string key)
    {
        lock (gate)
            return Task.FromResult(Load().TryGetValue(key, out var value) ? value : null);
    }

    public Task SetAsync(string key, string value)
    {
        lock (gate)
        {
            var values = Load();
            values[key] = value;
            Save(values);
        }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (gate)
        {
            var values = Load();
            var removed = values.Remove(key);
            Save(values);
            return removed;
        }
    }

    public void RemoveAll()
    {
        lock (gate)
            Save(new());
    }
}

public sealed class FileSystemStandIn(string folder) : IFileSystem
{
    public string CacheDirectory => Path.Combine(folder, "cache");
    public string AppDataDirectory => folder;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

public sealed class ClipboardStandIn : IClipboard
{
    /// <summary>
    /// The text lives only in this object, not on the system clipboard that MAUI reads and writes.
    /// </summary>
    private string? text;

    public bool HasText => !string.IsNullOrEmpty(text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? value)
    {
        text = value;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(text);
}

/// <summary>Answers the file that ELLEVEX_PICK_FILE names, or nothing when it is unset (the user cancelled).</summary>
public sealed class FilePickerStandIn : IFilePicker
{
    /// <summary>
    /// The options, such as the allowed file types, are ignored in this stub, whereas MAUI's picker
    /// filters by them.
    /// </summary>
    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = Environment.GetEnvironmentVariable("ELLEVEX_PICK_FILE");
        return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileResult(Path.GetFullPath(path)));
    }

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) => [await PickAsync(options)];
}

internal static class Essentials
{
    /// <summary>Calls the internal SetCurrent/SetDefault that each Essentials class keeps for its platform.</summary>
    public static void Plug(Type api, string method, object implementation) =>
        api.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [implementation]);

    public static void PlugAll(DevicePlatform platform, string dataFolder)
    {
        Plug(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStandIn(platform));
        Plug(typeof(FileSystem), "SetCurrent", new FileSystemStandIn(dataFolder));
        Plug(typeof(SecureStorage), "SetDefault", new SecureStorageStandIn(Path.Combine(dataFolder, "secure-storage.json")));
        Plug(typeof(Clipboard), "SetDefault", new ClipboardStandIn());
        Plug(typeof(FilePicker), "SetDefault", new FilePickerStandIn());
    }
}
