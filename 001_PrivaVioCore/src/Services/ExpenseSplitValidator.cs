using PrivaVio.Core.DTOs;

namespace PrivaVio.Core.Services;

/// <summary>
/// Validates the participants of a new or edited expense.
///
/// Every participant must be a member of the group — exactly once — and custom shares must account
/// for the whole total rather than over- or under-allocate it.
/// </summary>
public static class ExpenseSplitValidator
{
    /// <summary>Largest expense amount accepted, in any currency.</summary>
    public const decimal MaxAmount = 1_000_000_000m;

    /// <summary>Custom shares must sum to the total within this tolerance, for rounding.</summary>
    public const decimal ShareTolerance = 0.01m;

    /// <summary>
    /// Returns a human-readable problem, or <c>null</c> when the participants are valid.
    /// </summary>
    public static string? Validate(
        decimal amount,
        IReadOnlyCollection<ExpenseParticipantRequest> participants,
        IReadOnlySet<Guid> allowedUserIds)
    {
        // The amount is checked before the participants, so a bad amount is reported even when the
        // participant list is also wrong.
        if (amount <= 0)
            return "Amount must be greater than zero.";

        if (amount > MaxAmount)
            return "Amount is too large.";

        if (participants.Count == 0)
            return "At least one participant is required.";

        // A duplicated user makes the distinct count smaller than the list count. For example, [A,
        // A, B] gives 2 against 3.
        if (participants.Select(p => p.UserId).Distinct().Count() != participants.Count)
            return "Each participant may only appear once.";

        if (participants.Any(p => !allowedUserIds.Contains(p.UserId)))
            return "Participants must be members of this group.";

        // Custom shares are all or nothing. A count strictly between 0 and the participant count
        // is rejected below.
        var customCount = participants.Count(p => p.CustomShare != null);
        if (customCount == 0)
            // With no custom shares the participants split the total by weight; only the weights are checked.
            return participants.Any(p => p.Weight is { } w && !SplitWeights.IsValid(w))
                ? "Split factors must be between 0.1 and 100."
                : null;

        if (customCount != participants.Count)
            return "Provide a custom share for every participant, or for none.";

        // Negative shares are refused even when the sum would still match the total.
        if (participants.Any(p => p.CustomShare!.Value < 0))
            return "Shares cannot be negative.";

        // The tolerance absorbs rounding. With a total of 100, shares of 33.33 × 3 = 99.99 are off
        // by 0.01 and still pass, while 99.98 fails.
        var sum = participants.Sum(p => p.CustomShare!.Value);
        return Math.Abs(sum - amount) > ShareTolerance
            ? "Custom shares must add up to the expense amount."
            : null;
    }
}
