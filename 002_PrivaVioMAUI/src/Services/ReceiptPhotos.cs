/*
 * Stores, types, opens and deletes receipt files on the device. KeepAsync copies a picked photo
 * into a receipts folder in app data under a random name; the offline queue later uploads that
 * file and deletes it. SaveForViewingAsync writes downloaded receipt bytes to a cache folder so
 * they can be opened.
 */
using System.IO;
using PrivaVio.Core.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace PrivaVio.MAUI.Services;

public static class ReceiptPhotos
{
    private static string Folder => Path.Combine(FileSystem.AppDataDirectory, "receipts");

    public static async Task<string?> KeepAsync(FileResult photo)
    {
        Directory.CreateDirectory(Folder);
        await using var source = await photo.OpenReadAsync();
        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer);
        // The whole photo is buffered before these checks; empty, oversized or unrecognized
        // content returns null, and nothing is written.
        if (buffer.Length == 0 || buffer.Length > ReceiptRules.MaxBytes) return null;

        var bytes = buffer.ToArray();
        var type = ReceiptRules.DetectContentType(bytes);
        if (type is null) return null;

        var path = Path.Combine(Folder, $"{Guid.NewGuid():N}{ReceiptRules.Extension(type)}");
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>
    /// Chosen by extension only, so any other extension is treated as JPEG.
    /// </summary>
    public static string ContentTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        _ => "image/jpeg",
    };

    public static async Task<string> SaveForViewingAsync(byte[] bytes, Guid expenseId)
    {
        var folder = Path.Combine(FileSystem.CacheDirectory, "receipts");
        Directory.CreateDirectory(folder);
        // Earlier files are cleared first, so the cache holds only the last receipt saved; files
        // that cannot be deleted are skipped.
        foreach (var old in Directory.GetFiles(folder))
        {
            try
            {
                File.Delete(old);
            }
            catch
            {
            }
        }

        var extension = ReceiptRules.Extension(ReceiptRules.DetectContentType(bytes) ?? "image/jpeg");
        var path = Path.Combine(folder, $"receipt-{expenseId:N}{extension}");
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    public static async Task<bool> OpenAsync(string path, string title)
    {
        try
        {
            // Returns false, after logging, when the launcher throws.
            return await Launcher.Default.OpenAsync(
                new OpenFileRequest(title, new ReadOnlyFile(path, ContentTypeOf(path))));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return false;
        }
    }

    public static void Delete(string? path)
    {
        // Null or blank paths, as on expenses without a receipt, are ignored, and failed deletes
        // are logged.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }
}
