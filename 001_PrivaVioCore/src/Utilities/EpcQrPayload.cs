using System.Globalization;

namespace PrivaVio.Core.Utilities;

/// <summary>
/// SEPA Credit Transfer QR payload (EPC069-12). A banking app scanning it prefills the transfer.
/// It is a convenience, not a guarantee: the recipient bank decides what happens with the reference.
/// </summary>
public static class EpcQrPayload
{
    /// The spec caps the remittance line at 140 characters and the amount at 999 999 999,99 EUR.
    public const decimal MaxAmount = 999_999_999.99m;

    // EPC069-12 caps the beneficiary name at 70 characters.
    public static string? Build(string? beneficiaryName, string? iban, decimal amount, string? remittance, string? bic = null)
    {
        var name = Clean(beneficiaryName, 70);
        var account = IbanValidator.Normalize(iban);
        if (string.IsNullOrEmpty(name) || !IbanValidator.IsValid(account)) return null;

        if (amount < 0.01m || amount > MaxAmount) return null;

        var fields = new[]
        {
            "BCD", "002", "1", "SCT",
            Clean(bic, 11),
            name,
            account,
            "EUR" + decimal.Round(amount, 2).ToString("0.00", CultureInfo.InvariantCulture),
            string.Empty, // no purpose code
            string.Empty, // no structured creditor reference
            Clean(remittance, 140),
        };

        return string.Join('\n', fields).TrimEnd('\n');
    }

    /// One line, no control characters: the spec forbids line breaks inside a field and some
    /// scanners reject them. Names keep their case and accents — banks accept Unicode here.
    private static string Clean(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var collapsed = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return collapsed.Length <= maxLength ? collapsed : collapsed[..maxLength];
    }
}
