using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>How a new expense's total is split among all participants.</summary>
public static class ExpenseShares
{
    /// <summary>
    /// Splits <paramref name="amount"/> among the participants.
    ///
    /// Explicit shares win outright. Otherwise a weighted expense gets weighted shares, by
    /// <see cref="SplitWeights.Allocate"/>. A plain, unweighted expense divides the total by the number of
    /// members: the ordinary "split evenly" case.
    /// </summary>
    public static List<ExpenseParticipant> Build(
        Guid expenseId, decimal amount, IReadOnlyList<ExpenseParticipantRequest> participants)
    {
        // With no participants there is nothing to split, and returning early avoids dividing by a
        // count of zero further down.
        if (participants.Count == 0)
            return new List<ExpenseParticipant>();

        // A single custom share switches the whole expense to custom shares. The validator only
        // accepts a custom share for every participant or for none.
        if (participants.Any(p => p.CustomShare != null))
            return participants.Select(p => New(expenseId, p.UserId, p.CustomShare!.Value, isEqual: false, weight: null)).ToList();

        // Weights are only used when no custom share was given, so explicit amounts always win
        // over weights.
        if (SplitWeights.IsWeighted(participants))
        {
            var weights = participants.Select(SplitWeights.Of).ToList();
            var shares = SplitWeights.Allocate(amount, weights);
            // The shares come back in the same order as the weights, so index i pairs each
            // participant with their own share and weight.
            return participants.Select((p, i) => New(expenseId, p.UserId, shares[i], isEqual: false, weights[i])).ToList();
        }

        // Decimal division is not rounded here. For example, 100 among 3 gives 33.333… for each
        // person, and each share is stored as computed.
        var perPerson = amount / participants.Count;
        return participants.Select(p => New(expenseId, p.UserId, perPerson, isEqual: true, weight: null)).ToList();
    }

    /// <summary>
    /// The request form of a stored participant — what an edit re-submits. <paramref name="toEntered"/>
    /// converts the stored share back into the amount the author typed (the expense currency, unless the
    /// author entered amounts in a secondary one).
    /// </summary>
    public static ExpenseParticipantRequest ToRequest(ExpenseParticipant p, Func<decimal, decimal> toEntered)
    {
        // The stored flags are tested in a fixed order: equal first, then weighted, then custom.
        // Only a custom share is converted back through toEntered, because equal and weighted
        // splits are recomputed from the total.
        return p.IsEqual ? new ExpenseParticipantRequest(p.UserId, null, null)
            : p.Weight is { } w ? new ExpenseParticipantRequest(p.UserId, null, w)
            : new ExpenseParticipantRequest(p.UserId, toEntered(p.Share), null);
    }

    private static ExpenseParticipant New(Guid expenseId, Guid userId, decimal share, bool isEqual, decimal? weight) =>
        new()
        {
            Id = Guid.NewGuid(),
            ExpenseId = expenseId,
            UserId = userId,
            Share = share,
            IsEqual = isEqual,
            Weight = weight,
        };
}
