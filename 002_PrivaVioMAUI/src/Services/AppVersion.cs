using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Reads the version label and the build number, taking them from assembly metadata on Windows and
/// from AppInfo elsewhere.
/// </summary>
public static class AppVersion
{
    // Set by Directory.Build.props as assembly metadata.
    private static string? Metadata(string key) =>
        typeof(AppVersion).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;

    // On Windows the AppxManifest must stay MSIX-numeric: the package
    // version carries the build number and Display the human-readable label from
    // PrivaVioDisplayVersion. Elsewhere VersionString already is "X.Y.Z (build)".
    private static bool IsWindows => DeviceInfo.Current.Platform == DevicePlatform.WinUI;

    /// <summary>Human-readable version label, e.g. "1.5.0 beta 1 (24)".</summary>
    public static string Display =>
        (IsWindows ? Metadata("PrivaVioDisplayVersion") : null) ?? AppInfo.Current.VersionString;

    /// <summary>
    /// A missing or non-numeric build value gives 0 instead of throwing.
    /// </summary>
    public static int Build =>
        int.TryParse(IsWindows ? Metadata("PrivaVioBuild") : AppInfo.Current.BuildString,
            out var b) ? b : 0;
}
