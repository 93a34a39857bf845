/*
 * Lowercase string constants naming the four states of a gift.
 */
namespace PrivaVio.Core.Entities;

public static class GiftStatuses
{
    public const string Pending = "pending";
    public const string Active = "active";
    public const string Redeemed = "redeemed";
    public const string Refunded = "refunded";
}
