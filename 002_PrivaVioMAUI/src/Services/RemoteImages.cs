using System.Collections.Concurrent;
using Microsoft.Maui.Storage;

namespace PrivaVio.MAUI.Services;

public static class RemoteImages
{
	public static event EventHandler? ProfileChanged;

	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

	// A profile image the user has just replaced can still show its old version from
	// caches along the way. An image under a fresh address (the version counter below)
	// is how the replacement gets through.
	static readonly ConcurrentDictionary<string, Task<byte[]?>> Cache = new();

	/// <summary>
	/// Starts at the current ticks so addresses differ from one app run to the next.
	/// </summary>
	static long _version = DateTime.UtcNow.Ticks;

	public static async Task<ImageSource?> LoadAsync(string? url)
	{
		if (string.IsNullOrWhiteSpace(url)) return null;

		var separator = url.Contains('?') ? '&' : '?';
		// The counter joins the address as a query value, with "&" when it already has one; after
		// Invalidate every address gets a new key and is fetched again.
		var versioned = $"{url}{separator}v={Interlocked.Read(ref _version)}";

		// The cache holds the download task rather than its bytes, so two callers asking for one
		// address at once share a single request.
		var download = Cache.GetOrAdd(versioned, Download);
		var bytes  = await download.ConfigureAwait(false);
		if (bytes == null || bytes.Length == 0)
		{
			// Only this exact task is removed, so a newer download stored under the same key since
			// is left alone; a failed fetch is retried on the next load.
			Cache.TryRemove(new KeyValuePair<string, Task<byte[]?>>(versioned, download));
			return null;
		}

		// Each read of the source gets its own stream over the same bytes, so the image can be
		// decoded again.
		return ImageSource.FromStream(() => new MemoryStream(bytes));
	}

	/// <summary>Forget what was downloaded, so an image replaced under the same
	/// address since it was fetched (a profile whose photo was just changed by its
	/// owner) shows its new picture.</summary>
	public static void Invalidate()
	{
		// Bumping the version before clearing means a load racing with this call lands under the
		// new key.
		Interlocked.Exchange(ref _version, DateTime.UtcNow.Ticks);
		Cache.Clear();
	}

	/// <summary>The profile being shown may have a new photo or logo. Forget the
	/// downloaded images and say so, so whatever shows them is rebuilt too.</summary>
	public static void NotifyProfileChanged()
	{
		Invalidate();
		ProfileChanged?.Invoke(null, EventArgs.Empty);
	}

	static async Task<byte[]?> Download(string url)
	{
		try
		{
			return await Http.GetByteArrayAsync(url).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			CrashLog.Write(new InvalidOperationException("Image download failed: " + url, exception));
			return null;
		}
	}
}
