/*
 * Checks link signing, receipt handling and share tokens through their static helpers with fixed
 * inputs. Owner-report links carry an expiry and a signature that are checked together. Receipts
 * are typed from their leading bytes, filed under lowercase keys and encrypted with a header that
 * carries a key id and binds to the storage key. Guest tokens, invite codes and share URLs are
 * checked for shape and escaping.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using PrivaVio.Core.Services;
using PrivaVio.Core.Utilities;

namespace PrivaVio.Core.Tests;

public class TokenTests
{
    /// <summary>
    /// Kind Utc keeps the DateTimeOffset conversion at offset zero, so the expected exp does not
    /// depend on the machine's time zone.
    /// </summary>
    static readonly DateTime Now = new(2026, 6, 15, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Owner_report_link_is_signed_with_its_expiry()
    {
        var url = new Uri(OwnerReportLinks.LiveUrl("https://api.example/", "token-1", Now.AddDays(31)));
        var q = HttpUtility.ParseQueryString(url.Query);
        Equal("https://api.example/api/owner-report/live", url.GetLeftPart(UriPartial.Path));
        Equal(new DateTimeOffset(Now.AddDays(31)).ToUnixTimeSeconds().ToString(), q["exp"]);
        // A different token fails, and so does a '+' prefix that parses to the same number, so exp
        // must match exactly as issued; a check one day past the 31-day expiry also fails.
        True(OwnerReportLinks.IsValid("token-1", q["exp"], q["sig"], Now));
        False(OwnerReportLinks.IsValid("token-2", q["exp"], q["sig"], Now));
        False(OwnerReportLinks.IsValid("token-1", "+" + q["exp"], q["sig"], Now));
        False(OwnerReportLinks.IsValid("token-1", q["exp"], q["sig"], Now.AddDays(32)));
    }

    /// <summary>
    /// The last two rows share their first four bytes and differ only at offsets 8 to 11, so
    /// detection reads past the leading bytes; the row expecting null is refused even though its
    /// prefix matches.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, ReceiptRules.Jpeg)]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0 }, ReceiptRules.Png)]
    [InlineData(new byte[] { 0x52, 0x49, 0x46, 0x46, 1, 2, 3, 4, 0x57, 0x45, 0x42, 0x50 }, ReceiptRules.Webp)]
    [InlineData(new byte[] { 0x52, 0x49, 0x46, 0x46, 1, 2, 3, 4, 0x57, 0x41, 0x56, 0x45 }, null)]
    [InlineData(new byte[] { 0x0A, 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31 }, ReceiptRules.Pdf)]
    public void Receipt_type_comes_from_the_files_own_bytes(byte[] data, string? type) =>
        Equal(type, ReceiptRules.DetectContentType(data));

    [Fact]
    public void Receipt_storage_keys_and_extensions()
    {
        Guid group = Guid.NewGuid(), expense = Guid.NewGuid();
        var key = ReceiptRules.NewStorageKey(group, expense);
        StartsWith($"{group:N}/{expense:N}-", key);
        True(ReceiptRules.IsValidStorageKey(key));
        // Keys must be lowercase and must keep the slash between the group and expense parts.
        False(ReceiptRules.IsValidStorageKey(key.ToUpperInvariant()));
        False(ReceiptRules.IsValidStorageKey(key.Replace('/', '-')));
        // A null content type falls back to .jpg.
        Equal([".png", ".webp", ".pdf", ".jpg", ".jpg"],
            new[] { ReceiptRules.Png, ReceiptRules.Webp, ReceiptRules.Pdf, ReceiptRules.Jpeg, null }.Select(ReceiptRules.Extension));
        // 15 × 1024 × 1024 bytes, that is 15 MiB.
        Equal(15_728_640, ReceiptRules.MaxBytes);
    }

    [Fact]
    public void Receipt_cipher_round_trip()
    {
        // DeriveKey is deterministic: the same secret gives the same 32 bytes, and a different
        // secret gives different bytes.
        var key = ReceiptCipher.DeriveKey("server-secret");
        Equal(32, key.Length);
        Equal(key, ReceiptCipher.DeriveKey("server-secret"));
        NotEqual(key, ReceiptCipher.DeriveKey("other-secret"));

        var image = new byte[] { 0xFF, 0xD8, 0xFF, 1, 2, 3 };
        // The output starts with a 4-byte marker and holds key id 7; the storage key passed at
        // encryption must match at decryption.
        var stored = ReceiptCipher.Encrypt(key, 7, "g/e-1.bin", ReceiptRules.Jpeg, image);
        Equal("CBR1"u8.ToArray(), stored[..4]);
        Equal((byte)7, ReceiptCipher.KeyIdOf(stored));
        var (type, back) = ReceiptCipher.Decrypt(key, "g/e-1.bin", stored);
        Equal(ReceiptRules.Jpeg, type);
        Equal(image, back);

        // ThrowsAny also accepts subclasses of CryptographicException for a mismatched storage
        // key; input without the header throws exactly CryptographicException, and a 16-byte key
        // is rejected with ArgumentException.
        ThrowsAny<CryptographicException>(() => ReceiptCipher.Decrypt(key, "g/e-2.bin", stored));
        Null(ReceiptCipher.KeyIdOf(image));
        Throws<CryptographicException>(() => ReceiptCipher.Decrypt(key, "g/e-1.bin", image));
        Throws<ArgumentException>(() => ReceiptCipher.Encrypt(new byte[16], 1, "k", ReceiptRules.Jpeg, image));
    }

    [Fact]
    public void Guest_link_tokens_are_url_safe_and_stored_hashed()
    {
        var token = GuestLinkTokens.NewToken();
        Matches("^[A-Za-z0-9_-]{43}$", token);
        True(GuestLinkTokens.LooksValid(token));
        // Pinned to a fixed 64-digit lowercase hex value, so any change to the hashing fails here;
        // null hashes the same as an empty string.
        Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", GuestLinkTokens.Hash("abc"));
        Equal(GuestLinkTokens.Hash(""), GuestLinkTokens.Hash(null!));
    }

    /// <summary>
    /// Length 39 is too short while 43 and 64 pass; '+' falls outside the URL-safe set.
    /// </summary>
    [Theory]
    [InlineData(39, 'a', false)]
    [InlineData(64, '_', true)]
    [InlineData(50, '+', false)]
    public void Guest_link_token_shape(int length, char fill, bool valid) =>
        Equal(valid, GuestLinkTokens.LooksValid("a" + new string(fill, length - 1)));

    /// <summary>
    /// No value gives the 30-day default; other values are clamped into 1 to 90.
    /// </summary>
    [Theory]
    [InlineData(null, 30)]
    [InlineData(0, 1)]
    [InlineData(365, 90)]
    public void Guest_links_last_one_to_ninety_days(int? days, int clamped) => Equal(clamped, GuestLinkTokens.ClampDays(days));

    [Fact]
    public void Invite_codes_are_ten_unambiguous_characters()
    {
        var codes = Enumerable.Range(0, 50).Select(_ => InviteCodeGenerator.Generate()).ToList();
        // The alphabet leaves out I, O, 0 and 1; 50 distinct draws is a rough check on randomness.
        All(codes, c => Matches("^[A-HJ-NP-Z2-9]{10}$", c));
        Equal(50, codes.Distinct().Count());
    }

    [Fact]
    public void Share_links_for_each_channel()
    {
        // The code is escaped as one path segment ('/' becomes %2F) and followed by the language
        // and a short source tag for the channel.
        Equal("https://app.example/i/AB%2FC?l=nl&src=wa", ShareChannels.InviteUrl("https://app.example/", "AB/C", "nl", ShareChannels.WhatsApp));
        // Spaces become %20 rather than '+', and '&' is escaped so it cannot split the query;
        // Telegram escapes the whole link and the '!'.
        Equal("https://wa.me/?text=Join%20us%20%26%20pay", ShareChannels.WhatsAppUrl("Join us & pay"));
        Equal("https://t.me/share/url?url=https%3A%2F%2Fapp.example%2Fi%2FX&text=Hi%21", ShareChannels.TelegramUrl("https://app.example/i/X", "Hi!"));
        True(ShareKinds.IsKind("invite") && ShareChannels.IsChannel("tg"));
        False(ShareKinds.IsKind("Invite") || ShareKinds.IsKind(null) || ShareChannels.IsChannel("fax"));
    }

    /// <summary>
    /// Link-preview fetchers are recognised from the User-Agent; an ordinary browser string is not.
    /// </summary>
    [Theory]
    [InlineData("WhatsApp/2.23.20 A", true)]
    [InlineData("Mozilla/5.0 (Windows NT 10.0) Firefox/120.0", false)]
    public void Link_preview_bots_are_told_from_people(string agent, bool bot) => Equal(bot, ShareChannels.IsLinkPreviewBot(agent));
}
