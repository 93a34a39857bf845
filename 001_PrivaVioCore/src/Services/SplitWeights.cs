using PrivaVio.Core.DTOs;

namespace PrivaVio.Core.Services;

/// <summary>
/// Weighted splitting arithmetic: each participant pays in proportion to a factor, 1 by default.
/// </summary>
public static class SplitWeights
{
    /// <summary>The lowest factor a participant can have.</summary>
    public const decimal Min = 0.1m;

    /// <summary>The highest factor a participant can have.</summary>
    public const decimal Max = 100m;

    /// <summary>The plain split.</summary>
    public const decimal Default = 1m;

    /// <summary>
    /// Within <see cref="Min"/> and <see cref="Max"/>, and with at most two decimals.
    /// </summary>
    public static bool IsValid(decimal weight) => weight >= Min && weight <= Max && decimal.Round(weight, 2) == weight;

    /// <summary>True when no participant has an exact amount and at least one is off the default factor.</summary>
    public static bool IsWeighted(IReadOnlyCollection<ExpenseParticipantRequest> participants) =>
        participants.Count > 0
        && participants.All(p => p.CustomShare is null)
        && participants.Any(p => Of(p) != Default);

    /// <summary>A null weight means the default, so the comparisons and the blank clients see one value.</summary>
    public static decimal Of(ExpenseParticipantRequest participant) => participant.Weight ?? Default;

    /// <summary>Amount × weight over the total, in cents, remainders to the largest fractional parts. Sums to the amount exactly.</summary>
    public static List<decimal> Allocate(decimal amount, IReadOnlyList<decimal> weights)
    {
        if (weights.Count == 0) return [];
        var total = weights.Sum();
        if (total <= 0) throw new ArgumentException("The factors must add up to more than zero.", nameof(weights));

        // Works in whole cents so every piece is an exact cent and the pieces sum to the amount.
        var cents = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
        // Example: 10.00 split by weights 1, 1, 1 gives 333.33 cents each; floors of 333 leave 1
        // cent, which goes to the first index.
        var exact = weights.Select(w => cents * w / total).ToList();
        var floor = exact.Select(e => (long)Math.Floor(e)).ToList();
        var remainder = cents - floor.Sum();
        // Ties in the fractional part go to the earlier participant, so the same input always
        // gives the same split.
        foreach (var i in Enumerable.Range(0, weights.Count)
            .OrderByDescending(i => exact[i] - floor[i]).ThenBy(i => i).Take((int)remainder))
            floor[i]++;
        return floor.Select(c => c / 100m).ToList();
    }
}
