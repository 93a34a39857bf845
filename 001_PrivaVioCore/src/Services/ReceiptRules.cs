using System;

namespace PrivaVio.Core.Services;

/// <summary>
/// Checks on uploaded receipt files: the size and type limits, the content type read from the file's
/// own bytes rather than its name, and the shape of the keys receipts are stored under.
/// </summary>
public static class ReceiptRules
{
    /// <summary>
    /// Upload limit of 15 MiB, i.e. 15,728,640 bytes.
    /// </summary>
    public const int MaxBytes = 15 * 1024 * 1024;
    public const int MaxDimension = 1600;

    public const string Jpeg = "image/jpeg";
    public const string Png = "image/png";
    public const string Webp = "image/webp";
    public const string Pdf = "application/pdf";

    /// <summary>How far into a file the PDF marker is looked for.</summary>
    private const int PdfHeaderWindow = 1024;

    /// <summary>The content type recognised from the file's signature, or null for anything else.</summary>
    public static string? DetectContentType(ReadOnlySpan<byte> data)
    {
        // Only the leading bytes decide the type, so a renamed file gets the type of its content,
        // and anything unmatched yields null.
        if (data.StartsWith(JpegSignature)) return Jpeg;
        if (data.StartsWith(PngSignature)) return Png;
        // A WebP file has "RIFF" at bytes 0-3 and "WEBP" at bytes 8-11. The length check keeps
        // Slice(8, 4) from throwing on files shorter than 12 bytes.
        if (data.Length >= 12 && data.StartsWith("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8)) return Webp;
        if (IsPdf(data)) return Pdf;
        return null;
    }

    private static ReadOnlySpan<byte> JpegSignature => new byte[] { 0xFF, 0xD8, 0xFF };

    private static ReadOnlySpan<byte> PngSignature => new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    private static ReadOnlySpan<byte> PdfHeader => "%PDF-"u8;

    private static bool IsPdf(ReadOnlySpan<byte> data)
    {
        // The marker may sit anywhere in the first 1024 bytes, not only at offset 0. Shorter files
        // are searched whole.
        var head = data[..Math.Min(data.Length, PdfHeaderWindow)];
        return head.IndexOf(PdfHeader) >= 0;
    }

    /// <summary>A fresh key: group, expense and a random part, all as 32 lowercase hex digits.</summary>
    public static string NewStorageKey(Guid groupId, Guid expenseId) =>
        $"{groupId:N}/{expenseId:N}-{Guid.NewGuid():N}.bin";

    /// <summary>True only for a key of exactly the shape <see cref="NewStorageKey"/> produces.</summary>
    public static bool IsValidStorageKey(string? key)
    {
        // 32 hex + '/' + 32 hex + '-' + 32 hex + ".bin" = 102 characters.
        if (string.IsNullOrEmpty(key) || key.Length != 102) return false;
        // '/' follows the group id at index 32, and '-' follows the expense id at index 65.
        if (key[32] != '/' || key[65] != '-' || !key.EndsWith(".bin", StringComparison.Ordinal)) return false;

        // Stops before ".bin". Only lowercase hex is accepted, as the "N" format produces it.
        for (var i = 0; i < key.Length - 4; i++)
        {
            if (i is 32 or 65) continue;
            if (key[i] is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        }

        return true;
    }

    /// <summary>The file extension for a content type; JPEG for anything unrecognised.</summary>
    public static string Extension(string? contentType) => contentType switch
    {
        Png => ".png",
        Webp => ".webp",
        Pdf => ".pdf",
        _ => ".jpg",
    };
}
