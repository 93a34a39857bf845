using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Checks the public version feed and exposes whether a newer build of the app
/// is available. The feed is a hosted JSON file so it can be bumped
/// without releasing a new app build. It is non-blocking and fails quiet —
/// being offline must never interrupt a user.
/// </summary>
public interface IUpdateService
{
    string CurrentVersion { get; }
    int CurrentBuild { get; }
    bool UpdateAvailable { get; }
    bool IsStoreManaged { get; }
    AppVersionInfo? Latest { get; }
    event EventHandler? StateChanged;
    Task CheckForUpdatesAsync(bool force = false);
    Task OpenUpdateAsync();
}

public class UpdateService : IUpdateService
{
    public const string VersionFeedUrl = "https://downloads.example/version.json";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private DateTime _lastCheckUtc = DateTime.MinValue;

    public string CurrentVersion => AppVersion.Display;
    public int CurrentBuild => AppVersion.Build;
    public bool UpdateAvailable { get; private set; }

    /// <summary>
    /// True for Google Play installs. Those builds are updated by Play, never by this
    /// service, so the in-app check is disabled outright.
    /// </summary>
    public bool IsStoreManaged => StoreLinks.InstalledFromGooglePlay;

    public AppVersionInfo? Latest { get; private set; }

    public event EventHandler? StateChanged;

    public async Task CheckForUpdatesAsync(bool force = false)
    {
        // Play handles updates for store installs, so the check never runs there.
        if (IsStoreManaged) return;

        // Throttle so we don't hammer the feed on every page load.
        if (!force && DateTime.UtcNow - _lastCheckUtc < CheckInterval && Latest != null)
            return;

        try
        {
            // Non-success statuses, timeouts and malformed JSON all throw into the catch below,
            // leaving the previous state untouched.
            using var response = await _http.GetAsync(VersionFeedUrl);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            var root = doc.RootElement;

            var info = new AppVersionInfo
            {
                LatestVersion = root.TryGetProperty("latestVersion", out var latestVersion) ? latestVersion.GetString() ?? CurrentVersion : CurrentVersion,
                LatestBuild = root.TryGetProperty("latestBuild", out var latestBuild) && latestBuild.TryGetInt32(out var buildNumber) ? buildNumber : 0,
                ReleaseNotes = root.TryGetProperty("releaseNotes", out var releaseNotes) ? releaseNotes.GetString() : null,
                DownloadPage = root.TryGetProperty("downloadPage", out var downloadPage) ? downloadPage.GetString() : "https://downloads.example/#download"
            };

            if (root.TryGetProperty("downloads", out var downloads))
            {
                info.WindowsDownloadUrl = AbsoluteDownload(downloads, "windows", "/downloads/PrivaVio-Setup-x64.exe");
                info.AndroidDownloadUrl = AbsoluteDownload(downloads, "android", "/downloads/PrivaVio.apk");
            }

            Latest = info;
            // Set only after a successful parse, so a failed attempt does not delay the next one.
            _lastCheckUtc = DateTime.UtcNow;
            UpdateAvailable = IsNewer(info.LatestVersion, info.LatestBuild);
            // Persisted so the flag and version survive a restart before the next check.
            Preferences.Default.Set("update_available", UpdateAvailable);
            Preferences.Default.Set("update_latest_version", info.LatestVersion);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // No network / feed unreachable — silently skip; a later check will retry.
        }
    }

    public async Task OpenUpdateAsync()
    {
        // On Play we never download an installer — we send the user to the store page.
        if (IsStoreManaged)
        {
            var page = StoreLinks.RatePage();
            if (page != null)
                await Launcher.Default.OpenAsync(page);
            return;
        }

        // Prefer a fresh check so the link we open is the current one.
        await CheckForUpdatesAsync(force: true);
        // This platform's download (the Android package or the Windows installer) is preferred over
        // the general page, which is used only when the feed has no downloads block.
        var url = (DeviceInfo.Current.Platform == DevicePlatform.Android ? Latest?.AndroidDownloadUrl : Latest?.WindowsDownloadUrl)
            ?? Latest?.DownloadPage ?? "https://downloads.example/#download";
        await Browser.Default.OpenAsync(url, BrowserLaunchMode.SystemPreferred);
    }

    private static string AbsoluteDownload(JsonElement downloads, string key, string fallbackPath)
    {
        var path = fallbackPath;
        if (downloads.TryGetProperty(key, out var el)) path = el.GetString() ?? fallbackPath;
        return path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : "https://downloads.example" + (path.StartsWith('/') ? path : "/" + path);
    }

    private bool IsNewer(string latestVersion, int latestBuild)
    {
        // Prefer the build number when present.
        if (latestBuild > CurrentBuild) return true;

        // Fall back to a semantic-ish comparison of the version string.
        if (Version.TryParse(Normalize(latestVersion), out var latest) && Version.TryParse(Normalize(CurrentVersion), out var current))
            return latest > current;

        // When either version string fails to parse, any difference at all counts as newer, so a
        // feed version below the installed one still reports an update.
        return !string.Equals(latestVersion, CurrentVersion, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string version)
    {
        var parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        while (parts.Length < 3) parts = [.. parts, "0"];
        return string.Join('.', parts.Take(4));
    }
}
