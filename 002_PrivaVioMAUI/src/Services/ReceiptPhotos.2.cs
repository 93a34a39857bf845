using PrivaVio.Core.Services;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Keeps receipts the user attached offline until they go to the server, and opens the one they
/// attached online. Image or PDF only, 15 MB cap, decided by the content so a JPEG renamed .pdf
/// still goes as a JPEG.
/// </summary>
public static class ReceiptPhotos
{
    private static string Folder => Path.Combine(FileSystem.AppDataDirectory, "receipts");

    /// <summary>Copies a picked file into app data, where it survives until the server has it. Null if it is empty, too big or not a receipt.</summary>
    public static async Task<string?> KeepAsync(FileResult photo)
    {
        Directory.CreateDirectory(Folder);
        await using var source = await photo.OpenReadAsync();

        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer);
        // 15 MB is 15,728,640 bytes; the whole file is buffered first so its length and content
        // can be checked.
        if (buffer.Length == 0 || buffer.Length > 15 * 1024 * 1024)
            return null;

        var bytes = buffer.ToArray();
        // The stored extension comes from the detected type, which ContentTypeOf later reads back
        // when uploading.
        var type = ReceiptRules.DetectContentType(bytes); // by content, not by the file name
        if (type is null)
            return null;

        // A new random name per file keeps two receipts from ever overwriting each other.
        var path = Path.Combine(Folder, $"{Guid.NewGuid():N}{ReceiptRules.Extension(type)}");
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>
    /// Any unknown extension, including .jpg and .jpeg, is sent as JPEG.
    /// </summary>
    public static string ContentTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        _ => "image/jpeg",
    };

    /// <summary>Stores downloaded bytes in the cache so the OS viewer can open them. Only the latest receipt is kept.</summary>
    public static async Task<string?> SaveForViewingAsync(byte[] bytes, Guid expenseId)
    {
        var folder = Path.Combine(FileSystem.CacheDirectory, "receipts");
        Directory.CreateDirectory(folder);
        // Clearing the folder first keeps only the latest receipt; a file still open in a viewer
        // is left behind.
        foreach (var old in Directory.GetFiles(folder))
            try { File.Delete(old); } catch { /* in use, the OS cleans the cache eventually */ }

        var path = Path.Combine(folder,
            $"receipt-{expenseId:N}{ReceiptRules.Extension(ReceiptRules.DetectContentType(bytes) ?? "image/jpeg")}");
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    public static async Task<bool> OpenAsync(string path, string title)
    {
        try
        {
            return await Launcher.Default.OpenAsync(new OpenFileRequest(title,
                new ReadOnlyFile(path, ContentTypeOf(path))));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return false;
        }
    }

    public static void Delete(string? path)
    {
        // Null or blank paths are ignored, so drafts without a receipt can be passed in directly.
        if (string.IsNullOrWhiteSpace(path)) return;
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { CrashLog.Write(ex); }
    }
}
