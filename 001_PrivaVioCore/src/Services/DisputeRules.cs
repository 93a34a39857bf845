using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>
/// Pure rules for disputing an expense that the participants don't agree on.
///
/// The rules here decide who may resolve a dispute and how an expense's shares
/// change when a participant is taken out, so the API and the tests use the
/// same definition and cannot drift apart.
/// </summary>
public static class DisputeRules
{
    /// <summary>Longest message accepted, to keep rows and emails bounded.</summary>
    public const int MaxMessageLength = 1000;

    /// <summary>
    /// Open (unresolved) disputes one person may have against a single expense.
    /// </summary>
    public const int MaxOpenPerPersonPerExpense = 1;

    /// <summary>
    /// Whether this person may resolve an expense's disputes.
    ///
    /// Only an active member who is not a managed person may resolve. Owners and
    /// admins always may; otherwise whoever created or paid the expense, or may
    /// act for its payer.
    /// </summary>
    public static bool CanResolve(Group group, Expense expense, Guid userId)
    {
        // An inactive membership counts the same as no membership.
        var member = group.Members.FirstOrDefault(m => m.UserId == userId && m.IsActive);
        // A managed person cannot resolve a dispute, even when they hold the owner role.
        if (member is null || member.User?.IsManaged == true) return false;
        // Owners and admins may resolve any expense in the group.
        if (member.Role is GroupRole.Owner or GroupRole.Admin) return true;

        // Everyone else needs a tie to the expense: they created it, they paid it, or they may act
        // for its payer.
        return expense.CreatedByUserId == userId
               || expense.PaidByUserId == userId
               || ParticipantRules.CanActFor(group, userId, expense.PaidByUserId);
    }

    /// <summary>
    /// Whether a participant may be taken out of an expense: someone else must
    /// remain, the person must take part, and the expense must be split equally.
    /// </summary>
    public static bool CanRemoveParticipant(Expense expense, Guid participantId) =>
        expense.Participants.Count > 1
        && expense.Participants.Any(p => p.UserId == participantId)
        && expense.Participants.All(p => p.IsEqual);

    /// <summary>The equal shares of the remaining participants once this one is taken out.</summary>
    public static List<(Guid UserId, decimal Share)> SharesWithout(Expense expense, Guid participantId)
    {
        // Removes every row for this participant and keeps the others in their current order.
        var remaining = expense.Participants
            .Where(p => p.UserId != participantId)
            .Select(p => p.UserId)
            .ToList();
        // If nobody remains, this returns an empty list instead of dividing by zero.
        if (remaining.Count == 0) return new List<(Guid UserId, decimal Share)>();

        // The decimal division is not rounded, so 100 split three ways gives 33.333…3 each, and
        // the shares may miss the total by a tiny remainder.
        var share = expense.Amount / remaining.Count;
        return remaining.Select(id => (id, share)).ToList();
    }
}
