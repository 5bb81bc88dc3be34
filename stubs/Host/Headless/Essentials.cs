// Stands in for the Windows implementations of MAUI Essentials that the app calls (Preferences, FileSystem,
// SecureStorage, Clipboard, Launcher, AppInfo, DeviceDisplay, Battery, FilePicker, MainThread). They are given to MAUI
// through its own setters (SetDefault/SetCurrent/SetCustomImplementation); those are internal in the net10.0
// build, so they are called by reflection. Data lives under LocalApplicationData/<app>/ (XDG_DATA_HOME here); that
// folder and the documents folder are made when missing, as they always exist on Windows.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Valrorio.Stubs.Host;

internal static class Essentials
{
    internal static void Pasang(string namaApp, HostDispatcher d, TextWriter keluar)
    {
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        var fs = new SistemBerkas(namaApp);
        Setel(typeof(FileSystem), fs);
        Setel(typeof(Preferences), new Preferensi(Path.Combine(fs.AppDataDirectory, "preferences.json")));
        Setel(typeof(SecureStorage), new SimpananAman(Path.Combine(fs.AppDataDirectory, "securestorage.json")));
        Setel(typeof(Clipboard), new PapanKlip());
        Setel(typeof(Launcher), new Peluncur(keluar));
        Setel(typeof(AppInfo), new InfoApp(namaApp, keluar));
        Setel(typeof(DeviceDisplay), new Layar());
        Setel(typeof(Battery), new Baterai());
        Setel(typeof(FilePicker), new PemilihBerkas());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => !d.IsDispatchRequired), (Action<Action>)(a => d.Dispatch(a))]);
    }

    /// <summary>Calls the class's own SetDefault or SetCurrent with the implementation.</summary>
    private static void Setel(Type kelas, object impl)
    {
        var m = kelas.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
            .First(m => m.Name is "SetDefault" or "SetCurrent" && m.GetParameters() is [var p] && p.ParameterType.IsInstanceOfType(impl));
        m.Invoke(null, [impl]);
    }

    private sealed class SistemBerkas(string namaApp) : IFileSystem
    {
        private readonly string akar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), namaApp);
        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(akar, "Data")).FullName;
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(akar, "Cache")).FullName;

        // Raw assets are copied beside the program, as in the Windows package's install folder.
        private static string Aset(string nama) => Path.Combine(AppContext.BaseDirectory, nama.Replace('\\', '/'));
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Aset(filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Aset(filename)));
    }

    /// <summary>A JSON file of string maps, one per shared name; values kept in invariant text.</summary>
    private class BerkasKunci(string jalur)
    {
        protected readonly object Kunci = new();
        private Dictionary<string, Dictionary<string, string>>? isi;

        protected Dictionary<string, string> Bagian(string? nama)
        {
            isi ??= File.Exists(jalur) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(jalur))! : new();
            nama ??= "";
            if (!isi.TryGetValue(nama, out var b)) isi[nama] = b = new();
            return b;
        }

        protected void Simpan()
        {
            File.WriteAllText(jalur, JsonSerializer.Serialize(isi));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(jalur, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private sealed class Preferensi(string jalur) : BerkasKunci(jalur), IPreferences
    {
        public bool ContainsKey(string key, string? sharedName = null) { lock (Kunci) return Bagian(sharedName).ContainsKey(key); }
        public void Remove(string key, string? sharedName = null) { lock (Kunci) { if (Bagian(sharedName).Remove(key)) Simpan(); } }
        public void Clear(string? sharedName = null) { lock (Kunci) { Bagian(sharedName).Clear(); Simpan(); } }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (Kunci)
            {
                var b = Bagian(sharedName);
                if (value is null) b.Remove(key);
                else b[key] = value switch
                {
                    DateTime w => w.ToBinary().ToString(CultureInfo.InvariantCulture),
                    DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    _ => value.ToString()!,
                };
                Simpan();
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            string? s;
            lock (Kunci) { if (!Bagian(sharedName).TryGetValue(key, out s)) return defaultValue; }
            var jenis = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                object nilai = jenis == typeof(DateTime) ? DateTime.FromBinary(long.Parse(s, CultureInfo.InvariantCulture))
                    : jenis == typeof(DateTimeOffset) ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(s, jenis, CultureInfo.InvariantCulture);
                return (T)nilai;
            }
            catch (FormatException) { return defaultValue; }
        }
    }

    /// <summary>
    /// Values go into this JSON file as plain strings, whereas MAUI's SecureStorage on Windows
    /// encrypts each value with the Windows data protection API before storing it.
    /// </summary>
    private sealed class SimpananAman(string jalur) : BerkasKunci(jalur), ISecureStorage
    {
        public Task<string?> GetAsync(string key) { lock (Kunci) return Task.FromResult(Bagian(null).TryGetValue(key, out var v) ? v : null); }
        public Task SetAsync(string key, string value) { lock (Kunci) { Bagian(null)[key] = value; Simpan(); } return Task.CompletedTask; }
        public bool Remove(string key) { lock (Kunci) { var ada = Bagian(null).Remove(key); if (ada) Simpan(); return ada; } }
        public void RemoveAll() { lock (Kunci) { Bagian(null).Clear(); Simpan(); } }
    }

    /// <summary>The headless machine has no desktop clipboard: the text is held here.</summary>
    private sealed class PapanKlip : IClipboard
    {
        private string? teks;
        public bool HasText => !string.IsNullOrEmpty(teks);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        public Task SetTextAsync(string? text) { teks = text; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
        public Task<string?> GetTextAsync() => Task.FromResult(teks);
    }

    /// <summary>No browser or shell here: what would be opened is written to the host's output.</summary>
    private sealed class Peluncur(TextWriter keluar) : ILauncher
    {
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.IsAbsoluteUri);
        public Task<bool> OpenAsync(Uri uri) { keluar.WriteLine("[open] " + uri); return Task.FromResult(true); }
        public Task<bool> OpenAsync(OpenFileRequest request) { keluar.WriteLine("[open] " + request.File?.FullPath); return Task.FromResult(request.File is not null); }
        public Task<bool> TryOpenAsync(Uri uri) => uri.IsAbsoluteUri ? OpenAsync(uri) : Task.FromResult(false);
    }

    private sealed class InfoApp(string namaApp, TextWriter keluar) : IAppInfo
    {
        private static Assembly Rakitan => Assembly.GetEntryAssembly() ?? typeof(InfoApp).Assembly;
        public string PackageName => namaApp;
        public string Name => namaApp;
        public Version Version => Rakitan.GetName().Version ?? new Version(1, 0);
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
        public void ShowSettingsUI() => keluar.WriteLine("[open] settings");
        /// <summary>
        /// Always Light here, while the Windows implementation reports the system's app theme,
        /// which may be Dark.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        /// <summary>
        /// Fixed to Unpackaged, whereas MAUI on Windows reports Packaged when the app runs with
        /// package identity.
        /// </summary>
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    /// <summary>The file dialog: it answers the path typed to the host before it opened, else cancelled (null).</summary>
    private sealed class PemilihBerkas : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null)
            => Task.FromResult(Windows.Storage.Pickers.PickerFolders.Ambil() is { } p ? new FileResult(p) : null);

        /// <summary>
        /// At most one file comes back, the same typed path that PickAsync answers, while the
        /// Windows picker lets the user choose several.
        /// </summary>
        public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
            => await PickAsync(options) is { } f ? [f] : [];
    }

    /// <summary>The headless display: 1920×1080 at 100 %.</summary>
    private sealed class Layar : IDeviceDisplay
    {
        /// <summary>
        /// Only stored: setting it keeps no display awake, unlike the Windows implementation, which
        /// holds a display request while it is true.
        /// </summary>
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo { get; } = new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
        /// <summary>
        /// Never raised in this stub, since the display here is fixed; on Windows it fires when the
        /// display's size, density or orientation changes.
        /// </summary>
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged;
    }

    /// <summary>Reads the machine's first battery from /sys/class/power_supply; none means mains power.</summary>
    private sealed class Baterai : IBattery
    {
        private static string? Berkas(string nama)
        {
            var dir = Directory.Exists("/sys/class/power_supply") ? Directory.GetDirectories("/sys/class/power_supply", "BAT*").FirstOrDefault() : null;
            var p = dir is null ? null : Path.Combine(dir, nama);
            return p is not null && File.Exists(p) ? File.ReadAllText(p).Trim() : null;
        }
        public double ChargeLevel => double.TryParse(Berkas("capacity"), CultureInfo.InvariantCulture, out var c) ? c / 100 : 1;
        public BatteryState State => Berkas("status") switch
        {
            null => BatteryState.NotPresent,
            "Charging" => BatteryState.Charging,
            "Discharging" => BatteryState.Discharging,
            "Full" => BatteryState.Full,
            "Not charging" => BatteryState.NotCharging,
            _ => BatteryState.Unknown,
        };
        public BatteryPowerSource PowerSource => State == BatteryState.Discharging ? BatteryPowerSource.Battery : BatteryPowerSource.AC;
        /// <summary>
        /// Off in every case, whereas Windows reports the system's battery saver state.
        /// </summary>
        public EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;
        public event EventHandler<BatteryInfoChangedEventArgs>? BatteryInfoChanged;
        public event EventHandler<EnergySaverStatusChangedEventArgs>? EnergySaverStatusChanged;
    }
}
