using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PrivaVio.Core.Services;

/// <summary>Signed deep links for the reports the owner ordered for the monthly mail.
/// The link is signed with the owner's access token as the key
/// and carries no login; the expiry is part of what is signed, so a link cannot be
/// extended in the address bar.</summary>
public static class OwnerReportLinks
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(31);

    private const string Purpose = "owner-report-live|";

    public static string LiveUrl(string apiBaseUrl, string accessToken, DateTime expiresUtc)
    {
        // Expiry is whole Unix seconds as invariant digits, so the signed text matches what
        // IsValid later reads back from the query.
        var exp = ToUnix(expiresUtc).ToString(CultureInfo.InvariantCulture);
        return $"{apiBaseUrl.TrimEnd('/')}/api/owner-report/live?exp={exp}&sig={Sign(accessToken, exp)}";
    }

    public static bool IsValid(string? accessToken, string? exp, string? sig, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(exp)
            || string.IsNullOrWhiteSpace(sig)) return false;
        // NumberStyles.None rejects signs, spaces and separators, so only a plain digit string can
        // match the signed form.
        if (!long.TryParse(exp, NumberStyles.None, CultureInfo.InvariantCulture, out var expires)) return false;
        // A link is still valid during its expiry second itself; it fails only once now has passed
        // it.
        if (expires < ToUnix(nowUtc)) return false;

        // The signature is recomputed over the exp string exactly as received, not over the parsed
        // number.
        var expected = Sign(accessToken, exp);
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        var actualBytes = Encoding.ASCII.GetBytes(sig);
        // FixedTimeEquals needs equal lengths; the length check first returns false instead.
        return expectedBytes.Length == actualBytes.Length && CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    private static string Sign(string accessToken, string exp)
    {
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(accessToken),
                                      Encoding.UTF8.GetBytes(Purpose + exp));
        // Base64url without padding, so the signature can sit in a query string unescaped.
        return Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static long ToUnix(DateTime utc)
        => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds();
}
