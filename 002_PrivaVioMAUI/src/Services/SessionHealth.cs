using System.Text.Json.Serialization;

namespace PrivaVio.MAUI.Services;

/// <summary>Whether anything was quietly swallowing a failure, so a person can say there was
/// trouble.</summary>
public static class SessionHealth
{
	/// <summary>
	/// Only counts up, never reset within the session.
	/// </summary>
	static int _errors;

	/// <summary>
	/// The volatile read sees increments made by other threads.
	/// </summary>
	public static bool HadError => Volatile.Read(ref _errors) > 0;

	/// <summary>Something went wrong and was saved aside rather than shown.</summary>
	public static void MarkError() => Interlocked.Increment(ref _errors);
}

/// <summary>The release the store publishes, for checking an update here.</summary>
public sealed class AppVersionInfo
{
	/// <summary>
	/// Holds "1.0.0" until set, and LatestBuild holds 0.
	/// </summary>
	public string LatestVersion { get; set; } = "1.0.0";
	public int    LatestBuild        { get; set; }
	public string? ReleaseNotes      { get; set; }
	/// <summary>Where to go to install the newer release.</summary>
	public string? DownloadPage      { get; set; }
	/// <summary>Direct download addresses for the Windows and Android builds.</summary>
	public string? WindowsDownloadUrl { get; set; }
	public string? AndroidDownloadUrl { get; set; }
}
