// Stand-in for the MAUI platform layer, which plain net10.0 lacks: in-memory Preferences and
// SecureStorage, a FileSystem in a temporary folder, Connectivity, DeviceInfo/AppInfo of a Windows
// desktop, the one UI thread that runs the app's UI work, and the device services of DeviceStubs.cs. Installed through MAUI's own (internal)
// SetDefault/SetCurrent hooks, as a platform head would. Not part of the app.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace PrivaVio.Stubs;

public static class PlatformStubs
{
    public static MemoryPreferences Preferences { get; } = new();
    public static MemorySecureStorage SecureStorage { get; } = new();
    public static StubConnectivity Connectivity { get; } = new();
    public static StubLauncher Launcher { get; } = new();
    public static StubShare Share { get; } = new();
    public static StubClipboard Clipboard { get; } = new();
    public static StubMediaPicker MediaPicker { get; } = new();
    /// <summary>The UI thread: MainThread and the dispatcher send the app's UI work there, as a platform does.</summary>
    public static UiThread Ui { get; } = new();

    /// <summary>Installs every stand-in; <paramref name="dataDir"/> holds AppData and Cache.</summary>
    public static void Install(string dataDir)
    {
        Hook(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        Hook(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", SecureStorage);
        Hook(typeof(FileSystem), "SetCurrent", new TempFileSystem(dataDir));
        Hook(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", Connectivity);
        Hook(typeof(DeviceInfo), "SetCurrent", new DesktopDevice());
        Hook(typeof(AppInfo), "SetCurrent", new DesktopDevice());
        Hook(typeof(Microsoft.Maui.ApplicationModel.Launcher), "SetDefault", Launcher);
        Hook(typeof(Browser), "SetDefault", Launcher);
        Hook(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Share), "SetDefault", Share);
        Hook(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", Clipboard);
        Hook(typeof(Microsoft.Maui.Media.MediaPicker), "SetDefault", MediaPicker);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => Ui.IsCurrent), (Action<Action>)(a => Ui.Post(_ => a(), null))]);
        DispatcherProvider.SetCurrent(new UiDispatcher());
    }

    /// <summary>Sets a stand-in through an Essentials class's internal hook.</summary>
    public static void Hook(Type essentials, string method, object implementation) =>
        essentials.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);
}

public sealed class MemoryPreferences : IPreferences
{
    readonly ConcurrentDictionary<string, object?> _values = new();
    static string K(string key, string? shared) => (shared ?? "") + "/" + key;
    public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(K(key, sharedName));
    public void Remove(string key, string? sharedName = null) => _values.TryRemove(K(key, sharedName), out _);
    public void Clear(string? sharedName = null) => _values.Clear();
    public void Set<T>(string key, T value, string? sharedName = null) => _values[K(key, sharedName)] = value;
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _values.TryGetValue(K(key, sharedName), out var v) && v is T t ? t : defaultValue;
}

public sealed class MemorySecureStorage : ISecureStorage
{
    readonly ConcurrentDictionary<string, string> _values = new();
    public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var v) ? v : null);
    public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
    public bool Remove(string key) => _values.TryRemove(key, out _);
    public void RemoveAll() => _values.Clear();
}

public sealed class TempFileSystem(string root) : IFileSystem
{
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}

public sealed class StubConnectivity : IConnectivity
{
    NetworkAccess _access = NetworkAccess.Internet;
    public NetworkAccess NetworkAccess
    {
        get => _access;
        set { _access = value; ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(value, ConnectionProfiles)); }
    }
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
}

/// <summary>A Windows desktop, as the app's only head is.</summary>
public sealed class DesktopDevice : IDeviceInfo, IAppInfo
{
    public string Model => "Desktop";
    public string Manufacturer => "Stand-in";
    public string Name => Environment.MachineName;
    public string VersionString => "1.0.0";
    public Version Version => new(1, 0, 0);
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
    public string PackageName => "com.privavio.app";
    public string BuildString => "1";
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>
/// A platform's UI thread: work posted to it runs there one piece at a time, and an await on it comes
/// back to it. A failure in one piece (an async void handler's) is written out and the thread goes on.
/// </summary>
public sealed class UiThread : SynchronizationContext
{
    readonly BlockingCollection<Action> _work = new();
    readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var work in _work.GetConsumingEnumerable())
                try { work(); } catch (Exception e) { Console.Error.WriteLine(e); }
        }) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;
    public override void Post(SendOrPostCallback d, object? state) => _work.Add(() => d(state));
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs work on the UI thread; the task ends when the work has.</summary>
    public Task Run(Func<Task> work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ =>
        {
            try { await work(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }
}

/// <summary>Sends dispatched work to the UI thread.</summary>
public sealed class UiDispatcher : IDispatcher, IDispatcherProvider
{
    public IDispatcher GetForCurrentThread() => this;
    public bool IsDispatchRequired => !PlatformStubs.Ui.IsCurrent;
    public bool Dispatch(Action action) { PlatformStubs.Ui.Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
}

/// <summary>
/// The host's part, as a platform head plays it: the service provider, the running application
/// with a handler (which gives animations their ticker, firing on the UI thread), and its one window.
/// Made on the UI thread.
/// </summary>
public sealed class StubPlatformApplication : Microsoft.Maui.IPlatformApplication
{
    public IServiceProvider Services { get; }
    public Microsoft.Maui.IApplication Application { get; }
    public Microsoft.Maui.Controls.Window Window { get; }

    public StubPlatformApplication(Microsoft.Maui.Hosting.MauiApp app)
    {
        Services = app.Services;
        Application = Services.GetRequiredService<Microsoft.Maui.IApplication>();
        Microsoft.Maui.IPlatformApplication.Current = this;
        var context = new Microsoft.Maui.MauiContext(Services);
        var handler = new HostApplicationHandler();
        handler.SetMauiContext(context);
        ((Microsoft.Maui.Controls.Application)Application).Handler = handler;
        var ticker = Services.GetRequiredService<Microsoft.Maui.Animations.IAnimationManager>().Ticker;
        var fire = ticker.Fire;
        ticker.Fire = () => PlatformStubs.Ui.Post(_ => fire?.Invoke(), null);
        Window = (Microsoft.Maui.Controls.Window)Application.CreateWindow(new Microsoft.Maui.ActivationState(context));
        // As a platform does: the page that comes on screen appears, the one it covers disappears.
        Window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Window.Page)) return;
            if (Window.Page is Microsoft.Maui.Controls.NavigationPage nav)
            {
                nav.Pushed += (_, _) => Show();
                nav.Popped += (_, _) => Show();
                nav.PoppedToRoot += (_, _) => Show();
            }
            Show();
        };
        Window.ModalPushed += (_, _) => Show();
        Window.ModalPopped += (_, _) => Show();
    }

    Microsoft.Maui.Controls.Page? _shown;

    void Show()
    {
        var page = Window.Navigation.ModalStack.LastOrDefault()
                   ?? (Window.Page as Microsoft.Maui.Controls.NavigationPage)?.CurrentPage ?? Window.Page;
        if (page == _shown) return;
        _shown?.SendDisappearing();
        (_shown = page)?.SendAppearing();
    }

    sealed class HostApplicationHandler : Microsoft.Maui.Handlers.ApplicationHandler
    {
        protected override object CreatePlatformElement() => new();
    }
}
