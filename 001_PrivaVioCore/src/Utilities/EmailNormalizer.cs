/*
 * Trims and lower-cases addresses and maps null or blank to an empty string, so two blank inputs
 * compare equal.
 */
namespace PrivaVio.Core.Utilities;

public static class EmailNormalizer
{
    public static string Normalize(string? email)
        => string.IsNullOrWhiteSpace(email) ? string.Empty : email.Trim().ToLowerInvariant();

    public static bool EqualsNormalized(string? a, string? b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
}
