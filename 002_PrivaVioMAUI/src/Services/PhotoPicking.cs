/*
 * Builds media picker options for avatars and receipts. Both rotate images, strip metadata and
 * compress at quality 85; receipts allow up to 2400 pixels per side, avatars 1024.
 */
using Microsoft.Maui.Media;

namespace PrivaVio.MAUI.Services;

public static class PhotoPicking
{
    private const int JpegQuality = 85;

    public static MediaPickerOptions Avatar(string title) => new()
    {
        Title = title,
        MaximumWidth = 1024,
        MaximumHeight = 1024,
        CompressionQuality = JpegQuality,
        RotateImage = true,
        PreserveMetaData = false,
    };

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
