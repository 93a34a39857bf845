namespace PrivaVio.MAUI.Services;

/// <summary>
/// Where this app lives in the stores, for sending somebody to leave a rating. Where a
/// store id is not known yet the rating request answers into nothing rather than to a page
/// that cannot be found.
/// </summary>
public static class StoreLinks
{
	/// <summary>
	/// Null while there is no App Store id.
	/// </summary>
	public const string AppleAppId = null;
	public const string AndroidPackage = "com.privavio.app";

	// The Microsoft Store product's id.
	public const string MicrosoftProductId = null;

	public const bool PublishedOnGooglePlay = true;

	public const string Website = "https://privavio.example";

	// The one page that lists every build.
	public const string GetTheApp = Website + "/get-the-app.html";

	/// <summary>
	/// Always false here, so nothing takes the Google Play route.
	/// </summary>
	static readonly Lazy<bool> FromGooglePlay = new(() => false);

	public static bool InstalledFromGooglePlay => FromGooglePlay.Value;

	/// <summary>The store page to rate the app on, or null where this build has none.</summary>
	public static Uri? RatePage() => null;
}
