using System.Security.Cryptography;
using System.Text;

namespace PrivaVio.Core.Services;

/// <summary>Encrypts a receipt image before it is written anywhere:
/// AES-GCM with a key derived from the server secret. The storage key of the object
/// goes into the additional data, so a ciphertext cannot be taken as another file.
/// The stored format is the magic, the key id, the nonce, the tag and the
/// encrypted content type and image — the content type comes back from the inside,
/// not from the blob's metadata.</summary>
public static class ReceiptCipher
{
    // Magic with the key id: a format the reader recognizes, whatever the key's age.
    private static readonly byte[] Magic = "CBR1"u8.ToArray();
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Layout: magic 4, key id 1, nonce 12, tag 16, 33 bytes in all before the ciphertext.
    /// </summary>
    private const int HeaderSize = 4 + 1 + NonceSize + TagSize;

    public static byte[] Encrypt(byte[] key, byte keyId, string storageKey,
                                 string contentType, ReadOnlySpan<byte> image)
    {
        // AesGcm would also accept 16 or 24 bytes; this requires a 256-bit key.
        if (key.Length != 32) throw new ArgumentException("The receipt key must be 32 bytes.", nameof(key));

        // The content type must be ASCII and 1 to 255 bytes so its length fits in one prefix byte.
        var type = Encoding.ASCII.GetBytes(contentType);
        if (type.Length is 0 or > 255) throw new ArgumentException("Invalid content type.", nameof(contentType));

        // Plaintext is length byte, content type, then image, so the type is encrypted and
        // authenticated too.
        var payload = new byte[1 + type.Length + image.Length];
        payload[0] = (byte)type.Length;
        type.CopyTo(payload, 1);
        image.CopyTo(payload.AsSpan(1 + type.Length));

        var stored = new byte[HeaderSize + payload.Length];
        Magic.CopyTo(stored, 0);
        stored[4] = keyId;
        var nonce = stored.AsSpan(5, NonceSize);
        // A fresh random nonce per call; reusing one under the same key would break GCM.
        RandomNumberGenerator.Fill(nonce);
        var tag = stored.AsSpan(4 + 1 + NonceSize, TagSize);

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, payload, stored.AsSpan(HeaderSize), tag,
                    Encoding.UTF8.GetBytes(storageKey));
        // The plaintext copy is wiped; the caller's image span is not touched.
        CryptographicOperations.ZeroMemory(payload);
        return stored;
    }

    /// <summary>The key id of a stored object, or null for a file that is not one.</summary>
    public static byte? KeyIdOf(ReadOnlySpan<byte> stored)
        => stored.Length <= HeaderSize || !stored[..4].SequenceEqual(Magic) ? null : stored[4];

    /// <summary>Throws <see cref="CryptographicException"/> for a wrong key, changed data
    /// or a changed storage key — all by design.</summary>
    public static (string ContentType, byte[] Image) Decrypt(byte[] key, string storageKey, ReadOnlySpan<byte> stored)
    {
        // The file must have at least one payload byte, so payload[0] below always exists.
        if (KeyIdOf(stored) is null) throw new CryptographicException("Not a receipt file.");

        var nonce = stored.Slice(5, NonceSize);
        var tag = stored.Slice(4 + 1 + NonceSize, TagSize);
        var cipher = stored[HeaderSize..];
        var payload = new byte[cipher.Length];

        using var aes = new AesGcm(key, TagSize);
        // Any tag mismatch throws before payload is read, so nothing unauthenticated is returned.
        aes.Decrypt(nonce, cipher, tag, payload, Encoding.UTF8.GetBytes(storageKey));

        var length = payload[0];
        // A length of 0 or past the end is refused even though the tag passed.
        if (length == 0 || 1 + length > payload.Length) throw new CryptographicException("Damaged receipt file.");
        var contentType = Encoding.ASCII.GetString(payload, 1, length);
        return (contentType, payload[(1 + length)..]);
    }

    /// <summary>A 256-bit key from the server secret. The info string names the use and the format:
    /// a key for another format is never the same key. The info string must not
    /// change — the key is derived from the secret.</summary>
    public static byte[] DeriveKey(string secret)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(secret),
                          32, info: Encoding.UTF8.GetBytes("privavio-receipts-v1"));
}
