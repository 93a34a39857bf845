using PrivaVio.Core.Services;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Sharing that stops at apps the person already has. WhatsApp is asked for by its own
/// address, so the app opens with the message waiting and nothing installed means nothing to
/// open. Everything else goes through the platform share sheet or the clipboard.
/// </summary>
public static class ShareHelper
{
	/// <summary>The one place a person goes for a PrivaVio. Everything shared points here.</summary>
	public const string SiteUrl = "https://privavio.example";

	public static string InviteUrl(string? code, string language, string channel)
		=> ShareChannels.InviteUrl(SiteUrl, code, language, channel);

	/// <summary>
	/// Shares with WhatsApp when it is installed and gives way to the platform sheet when it
	/// is not, so nothing hands a person a broken button. True when somewhere to send it was
	/// available.
	/// </summary>
	public static async Task<bool> ShareAsync(IApiService api, string channel, string kind, string text,
		Func<string, string?>? url = null, string title = "PrivaVio")
	{
		var link = url?.Invoke(channel);
		var full = string.IsNullOrEmpty(link) ? text : text + "\n" + link;

		var done = false;
		try
		{
			switch (channel)
			{
				case "wa":
					// When WhatsApp cannot be opened, the share sheet is used and the share is
					// counted under "share".
					done = await OpenWhatsAppAsync(full);
					if (!done) { channel = "share"; await Share.Default.RequestAsync(new ShareTextRequest { Title = title, Text = full }); done = true; }
					break;

				case "share":
					await Share.Default.RequestAsync(new ShareTextRequest { Title = title, Text = full });
					done = true;
					break;

				default:
					// Any channel other than "wa" or "share" is copied and counted as "copy".
					channel = "copy";
					done = await ClipboardHelper.TryCopyAsync(full);
					break;
			}
		}
		catch (Exception exception)
		{
			CrashLog.Write(exception);
			// After a failure the text goes to the clipboard, unless copying was the very step
			// that failed.
			if (channel != "copy") { channel = "copy"; done = await ClipboardHelper.TryCopyAsync(full); }
		}

		// Only a share that reached somewhere is counted, under the channel actually used.
		if (done) Count(api, kind, channel);
		return done;
	}

	static async Task<bool> OpenWhatsAppAsync(string text)
	{
		try
		{
			return await Launcher.Default.OpenAsync(new Uri(ShareChannels.WhatsAppUrl(text)));
		}
		catch (Exception exception)
		{
			CrashLog.Write(exception);
			return false;
		}
	}

	/// <summary>
	/// Counting runs in the background and every failure is ignored, so a share never waits on or
	/// fails through the server.
	/// </summary>
	public static void Count(IApiService api, string kind, string channel) => _ = Task.Run(async () =>
	{
		try { await api.PostAsync<ShareEventRequest, object>("share-events", new ShareEventRequest(kind, channel)); }
		catch { }
	});

	// When a reminder was last shown, kept per key.

	static string Key(string key) => "cb_remind_" + key;

	public static DateTime? LastReminder(string key)
	{
		try
		{
			var ticks = Preferences.Default.Get(Key(key), 0L);
			// A stored 0 or less means no reminder was ever shown; stored ticks are read back as
			// UTC.
			return ticks <= 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
		}
		catch { return null; }
	}

	public static void MarkReminder(string key)
	{
		try { Preferences.Default.Set(Key(key), DateTime.UtcNow.Ticks); }
		catch { }
	}

	sealed record ShareEventRequest(string Kind, string Channel);
}
