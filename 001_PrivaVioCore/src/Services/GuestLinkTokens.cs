namespace PrivaVio.Core.Services;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The secret half of a guest link: 32 random bytes, URL-safe. Only the SHA-256 hash is stored, same as refresh tokens.
/// </summary>
public static class GuestLinkTokens
{
    public const int DefaultValidDays = 30;
    /// Long-lived by design, but not forever: someone who stopped using the link shouldn't have it working years later.
    public const int MaxValidDays = 90;

    /// Enough for every real group, not a way to enumerate.
    public const int MaxActiveLinksPerGroup = 200;

    /// <summary>
    /// 32 bytes encode as 44 base64 characters with one '=' pad. After trimming, 43 URL-safe
    /// characters remain, which sits inside the length range LooksValid accepts.
    /// </summary>
    public static string NewToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// A null token hashes as the empty string instead of throwing. Lowercase hex has to match the
    /// form the stored hashes use.
    /// </summary>
    public static string Hash(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? string.Empty))).ToLowerInvariant();

    /// Rejects junk before anything hits the database: a generated token is URL-safe base64 of a fixed length.
    public static bool LooksValid(string? token)
        => token is { Length: >= 40 and <= 64 } && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// No value means the default of 30 days. Zero or negative becomes 1, and anything over 90
    /// becomes 90.
    /// </summary>
    public static int ClampDays(int? days) => Math.Clamp(days ?? DefaultValidDays, 1, MaxValidDays);
}
