/*
 * Lowercase string constants for a feedback item's three states.
 */
namespace PrivaVio.Core.Entities;

public static class FeedbackStatus
{
    public const string New = "new";
    public const string Answered = "answered";
    public const string Resolved = "resolved";
}
