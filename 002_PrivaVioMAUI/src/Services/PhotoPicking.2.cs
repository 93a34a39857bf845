using Microsoft.Maui.Media;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Picker options for avatar and receipt photos: downscaled and recompressed as JPEG so camera
/// shots stay small enough to upload.
/// </summary>
public static class PhotoPicking
{
    /// <summary>
    /// Quality 85 of 100 keeps text and faces sharp while cutting camera file sizes a lot.
    /// </summary>
    private const int JpegQuality = 85;

    /// <summary>
    /// Avatars are shown small, so 1024 px per side is enough and keeps uploads light.
    /// </summary>
    public static MediaPickerOptions Avatar(string title) => new()
    {
        Title = title,
        MaximumWidth = 1024,
        MaximumHeight = 1024,
        CompressionQuality = JpegQuality,
        RotateImage = true,    // portrait shots stay upright
        PreserveMetaData = false, // never ship the location metadata of the photo
    };

    /// <summary>Receipts get a larger limit, 2400 px, so every word stays readable.</summary>
    public static MediaPickerOptions Receipt(string title) => new()
    {
        Title = title,
        MaximumWidth = 2400,
        MaximumHeight = 2400,
        CompressionQuality = JpegQuality,
        RotateImage = true,
        PreserveMetaData = false,
    };
}
