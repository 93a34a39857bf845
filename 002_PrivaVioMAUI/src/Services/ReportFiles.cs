namespace PrivaVio.MAUI.Services;

/// <summary>Where a finished report goes. On a device with nowhere to leave a file the share
/// sheet is the only door out; everywhere else the person chooses - keep it, or message it.</summary>
public static class ReportFiles
{
	public static async Task<string> SaveAsync(byte[] bytes, string? fileName)
	{
		// With no name given, the local time makes one, such as "PrivaVio-20240131-0915.pdf" for
		// 09:15.
		var name = Safe(string.IsNullOrWhiteSpace(fileName) ? $"PrivaVio-{DateTime.Now:yyyyMMdd-HHmm}.pdf" : fileName);
		var folder = Path.Combine(FileSystem.CacheDirectory, "reports");
		Directory.CreateDirectory(folder);
		// Reports older than a day are removed before each save, so the cache folder does not
		// grow.
		CleanUp(folder);

		var path = Path.Combine(folder, name);
		// A file of the same name is overwritten.
		await File.WriteAllBytesAsync(path, bytes);
		return path;
	}

	/// <summary>Open the finished report in whatever reads PDF on this device, and report truthfully
	/// whether there was such a thing - if there is none the share sheet remains its way out.</summary>
	public static async Task<bool> OpenAsync(string path, string title)
	{
		try
		{
			// False when nothing on the device could open a PDF; a failure is logged and also
			// reads as false.
			return await Launcher.Default.OpenAsync(new OpenFileRequest(title, new ReadOnlyFile(path, "application/pdf")));
		}
		catch (Exception exception)
		{
			CrashLog.Write(exception);
			return false;
		}
	}

	/// <summary>Hand the report to the platform share sheet, so it can be mailed or messaged on.</summary>
	public static async Task ShareAsync(string path, string title)
	{
		await Share.Default.RequestAsync(new ShareFileRequest
		{
			Title = title,
			File = new ShareFile(path, "application/pdf"),
		});
	}

	/// <summary>Whether this device is one where a file can be saved aside and found - a computer is -
	/// rather than one where the share sheet is the only route out.</summary>
	public static bool PrefersShare => DeviceInfo.Current.Platform == DevicePlatform.iOS ||
		DeviceInfo.Current.Platform == DevicePlatform.Android;

	static string Safe(string name)
	{
		// Characters not allowed in a file name become "-", so a title cannot reach another
		// folder.
		var cleaned = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
		if (!cleaned.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) cleaned += ".pdf";
		// Names over 140 characters are cut to 136 plus ".pdf", giving exactly 140.
		return cleaned.Length > 140 ? cleaned[..136] + ".pdf" : cleaned;
	}

	static void CleanUp(string folder)
	{
		try
		{
			// A failure to list or to delete one file is ignored; the other files are still
			// removed and the new report is still written.
			foreach (var old in Directory.GetFiles(folder))
				try { if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-1)) File.Delete(old); } catch { }
		}
		catch
		{
		}
	}
}
