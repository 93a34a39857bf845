using Microsoft.Maui.Controls;
using QRCoder;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Renders a payment payload as a QR code PNG image.
/// </summary>
public static class PaymentQr
{
    public static ImageSource? Create(string payload)
    {
        if (string.IsNullOrEmpty(payload)) return null;
        try
        {
            using var generator = new QRCodeGenerator();
            // Error correction level M keeps the code readable when partly covered or blurred
            // without making it much denser.
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            // Eight pixels per module; a 25-module code gives a 200-pixel-wide image before the
            // quiet zone.
            var png = new PngByteQRCode(data).GetGraphic(8);
            // The factory makes a fresh stream each call, since the image may be loaded more than
            // once.
            return ImageSource.FromStream(() => new MemoryStream(png));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return null;
        }
    }
}
