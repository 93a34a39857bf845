using System.Security.Cryptography;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>
/// The rules for gift certificates, kept free of the database so the behaviour stays testable.
/// </summary>
public static class GiftRules
{
    /// <summary>How long a gift lasts, in months.</summary>
    public const int ValidMonths = 12;

    /// <summary>The length of a code, before it is formatted.</summary>
    public const int CodeLength = 12;

    /// <summary>How long a message a giver may attach can be.</summary>
    public const int MaxMessageLength = 300;

    /// <summary>How long a recipient may name themself.</summary>
    public const int MaxNameLength = 60;

    /// <summary>Every user-typed letter is uppercase — a code that differs only in case is an accident.</summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>
    /// Entries are compared case-insensitively wherever this list is used.
    /// </summary>
    public static readonly IReadOnlyList<string> Plans = new[] { "group_pass", "pro_yearly", "pro_lifetime" };

    /// <summary>The price key a gift certificate for this plan is configured under.</summary>
    public static string PriceKey(string plan) => "gift_" + plan;

    /// <summary>The plan behind a gift certificate's price key, or null when the key is not a gift key.</summary>
    public static string? PlanForPriceKey(string key) =>
        key != null && key.StartsWith("gift_", StringComparison.OrdinalIgnoreCase)
            ? Plans.FirstOrDefault(p => string.Equals(p, key[5..], StringComparison.OrdinalIgnoreCase))
            : null;

    public static bool IsGiftPlan(string plan) => plan != null && Plans.Contains(plan, StringComparer.OrdinalIgnoreCase);

    public static string NewCode()
    {
        // Twelve characters fit on the stack, so no array is allocated before the string is built.
        Span<char> chars = stackalloc char[CodeLength];
        for (var i = 0; i < CodeLength; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }

    /// <summary>
    /// Whatever the customer typed, reduced to the stored form: letters and digits, uppercase, twelve
    /// characters. "ABCD-2345-67EF" and "abcd 234567 ef" are the same code.
    /// </summary>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Letters are uppercased before the alphabet check, so a lowercase code is accepted.
        // Characters outside the alphabet, such as 'O', 'I', '0' and '1', make the whole input
        // invalid rather than being dropped.
        var cleaned = new string(input.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return cleaned.Length == CodeLength && cleaned.All(c => Alphabet.Contains(c)) ? cleaned : null;
    }

    /// <summary>The code as it is shown and printed: XXXX-XXXX-XXXX.</summary>
    public static string Format(string code) =>
        code.Length == CodeLength ? $"{code[..4]}-{code[4..8]}-{code[8..]}" : code;

    /// <summary>
    /// What a gift is for display — expired when its validity has run out, whatever the stored status
    /// still says.
    /// </summary>
    public static string DisplayStatus(GiftCode gift, DateTime utcNow) =>
        gift.Status == "active" && gift.ExpiresAt is { } exp && exp <= utcNow ? "expired" : gift.Status;

    /// <summary>Whether a gift can be redeemed right now.</summary>
    public static bool CanRedeem(GiftCode gift, DateTime utcNow) =>
        gift.Status == "active" && (gift.ExpiresAt == null || gift.ExpiresAt > utcNow);

    /// <summary>
    /// Trims a free-text field and caps it, so a gift message cannot grow without bound.
    /// Control characters other than line feeds are dropped.
    /// </summary>
    public static string? CleanText(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Line feeds are kept, but '\r' is a control character and is dropped, so a CRLF becomes a
        // plain LF.
        var cleaned = new string(text.Where(c => !char.IsControl(c) || c == '\n').ToArray()).Trim();
        if (cleaned.Length == 0) return null;
        // Trailing whitespace is trimmed after the cut, so the result can be shorter than max.
        return cleaned.Length <= max ? cleaned : cleaned[..max].TrimEnd();
    }
}
