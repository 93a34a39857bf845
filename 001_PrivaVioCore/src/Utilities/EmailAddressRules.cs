using System.Text.RegularExpressions;
using PrivaVio.Core.Services;

namespace PrivaVio.Core.Utilities;

public static partial class EmailAddressRules
{
    public const int MaxLength = 254;

    /// Local part@domain.tld, no whitespace, a dot in the domain, and a TLD of two to 63 letters.
    [GeneratedRegex(@"^[^\s@]+@(?:[A-Za-z0-9\p{L}](?:[A-Za-z0-9\p{L}-]{0,61}[A-Za-z0-9\p{L}])?\.)+[A-Za-z\p{L}]{2,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    public static bool IsValid(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;

        var candidate = email.Trim();
        if (candidate.Length > MaxLength) return false;

        var at = candidate.IndexOf('@');
        if (at <= 0 || at > 64) return false; // the local part is capped at 64 characters

        var local = candidate[..at];
        if (local.StartsWith('.') || local.EndsWith('.') || local.Contains("..")) return false;

        return Pattern().IsMatch(candidate);
    }

    /// Addresses under the domains the app mints itself (managed participants, deleted accounts) belong to no one who can register.
    public static bool IsOwnedMailboxDomain(string? email)
        => email?.Trim() is { } e && (ParticipantRules.IsPlaceholderEmail(e)
            || e.EndsWith(AccountRetention.DeletedEmailDomain, StringComparison.OrdinalIgnoreCase));
}
