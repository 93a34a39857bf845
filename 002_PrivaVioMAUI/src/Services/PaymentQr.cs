using QRCoder;

namespace PrivaVio.MAUI.Services;

public static class PaymentQr
{
    /// <summary>
    /// Renders a payment payload as a QR code image. Null when there is nothing to
    /// encode or the code could not be rendered.
    /// </summary>
    public static ImageSource? Create(string? payload)
    {
        if (string.IsNullOrEmpty(payload)) return null;
        try
        {
            using var generator = new QRCodeGenerator();
            // This uses error correction level M, and the graphic below is drawn at 8 pixels per
            // module.
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(8);
            // Each call of the factory gets a fresh stream over the same bytes, so the image can
            // be reloaded.
            return ImageSource.FromStream(() => new MemoryStream(png));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return null;
        }
    }
}
