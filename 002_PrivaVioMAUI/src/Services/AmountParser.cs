using System.Globalization;

namespace PrivaVio.MAUI.Services;

// PrivaVio amounts tolerate a range of decimal styles: "1,50", "1.50", "1,500.50",
// and even "1.500,50" (the European notation).
// The separator that appears LAST is treated as decimal; the other one is noise.
public static class AmountParser
{
    public static bool TryParse(string? text, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Keep only digits, separators and minus signs. Letters, spaces and currency symbols are
        // dropped.
        var cleaned = new string(text.Where(c => char.IsDigit(c) || c is ',' or '.' or '-').ToArray());

        var lastComma = cleaned.LastIndexOf(',');
        var lastDot = cleaned.LastIndexOf('.');
        if (lastComma >= 0 && lastDot >= 0)
        {
            // With both separators present, the last one is the decimal. For example, "1.500,50"
            // drops the dots and reads as 1500.50.
            var decimalSeparator = lastComma > lastDot ? ',' : '.';
            cleaned = cleaned.Replace(decimalSeparator == ',' ? "." : ",", string.Empty);
        }

        // A lone comma is treated as the decimal point, so "1,50" becomes 1.50.
        cleaned = cleaned.Replace(',', '.');
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }
}
