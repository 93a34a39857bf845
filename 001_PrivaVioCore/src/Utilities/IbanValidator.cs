using System.Linq;
using System.Numerics;
using System.Text;

namespace PrivaVio.Core.Utilities;

/// <summary>
/// Format and checksum validation for IBANs (ISO 13616 mod-97). Stateless, allocation-light.
///
/// Spaces and dashes are ignored, so users can paste the grouped format they see on their statement.
/// </summary>
public static class IbanValidator
{
    public static string Normalize(string? iban)
        => string.IsNullOrWhiteSpace(iban)
            ? string.Empty
            : new string(iban.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    public static bool IsValid(string? iban)
    {
        var value = Normalize(iban);

        // Shortest (Norway) is 15 characters, longest (Russia) is 33; 34 is the registry maximum.
        if (value.Length is < 15 or > 34) return false;

        // Country code, then two check digits.
        if (!char.IsLetter(value[0]) || !char.IsLetter(value[1]) || !char.IsDigit(value[2]) || !char.IsDigit(value[3]))
            return false;

        if (value.Any(c => !char.IsAsciiLetterUpper(c) && !char.IsAsciiDigit(c))) return false;

        // Move the first four characters to the end, then map letters to 10..35.
        var rearranged = value[4..] + value[..4];
        var numeric = new StringBuilder(rearranged.Length * 2);
        foreach (var ch in rearranged)
        {
            if (char.IsAsciiDigit(ch)) numeric.Append(ch);
            else numeric.Append(ch - 'A' + 10);
        }

        // Remainder must be 1. BigInteger because the intermediate number has ~40 digits.
        return BigInteger.Parse(numeric.ToString()) % 97 == 1;
    }

    /// Groups the IBAN in blocks of four for display; the stored value stays unspaced.
    public static string Format(string? iban)
    {
        var value = Normalize(iban);
        var grouped = new StringBuilder(value.Length + value.Length / 4);
        for (var i = 0; i < value.Length; i++)
        {
            if (i > 0 && i % 4 == 0) grouped.Append(' ');
            grouped.Append(value[i]);
        }
        return grouped.ToString();
    }
}
