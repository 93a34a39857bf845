using QRCoder;

namespace PrivaVio.Core.Utilities;

public static class QrPng
{
    /// Medium error correction: survives a bill over the code, cheap enough to stay scannable.
    public static byte[]? Create(string? payload, int pixelsPerModule = 8)
    {
        if (string.IsNullOrEmpty(payload)) return null;

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
