/*
 * Lowercase string constants naming the four states a dispute can take.
 */
namespace PrivaVio.Core.Entities;

public static class DisputeStatus
{
    public const string Open = "open";
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";
    public const string Withdrawn = "withdrawn";
}
