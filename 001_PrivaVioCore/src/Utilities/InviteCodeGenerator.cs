using System.Security.Cryptography;

namespace PrivaVio.Core.Utilities;

public static class InviteCodeGenerator
{
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const int Length = 10;

    /// Crypto-random: group IDs act as access tokens, they must not be derivable from Random.Shared.
    public static string Generate() => RandomNumberGenerator.GetString(Alphabet, Length);
}
