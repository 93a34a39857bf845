using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>
/// The one filter the balance and the expense list both run – so "what this period owes" and the
/// period's own rows can never disagree about which expenses count.
/// </summary>
public static class ExpenseFilter
{
    /// <summary>The category id that asks for expenses without any category.</summary>
    public const string Uncategorized = "uncategorized";

    /// <summary>
    /// Dates are inclusive, per whole days, and the two ends are swapped rather than rejected when
    /// they arrive the wrong way round – a picker should not have to enforce an order the rest of
    /// the form accepts without complaint.
    /// </summary>
    public static IEnumerable<Expense> Apply(
        IEnumerable<Expense> expenses,
        DateTime? from = null, DateTime? to = null,
        string? categoryId = null, Guid? payerId = null, Guid? participantId = null,
        Guid? activityId = null)
    {
        // Both ends are reduced to whole days and put in order first, so the comparisons below
        // compare dates only.
        var (f, t) = NormalizePeriod(from, to);
        var rows = expenses;
        // Time of day on the expense is dropped, so an expense late on the last day still falls
        // inside the period.
        if (f is not null) rows = rows.Where(e => e.ExpenseDate.Date >= f);
        if (t is not null) rows = rows.Where(e => e.ExpenseDate.Date <= t);
        if (!string.IsNullOrWhiteSpace(categoryId))
        {
            // "Uncategorized" needs both the id and the free-text category empty; an id that is
            // not a GUID applies no category filter at all.
            if (string.Equals(categoryId, Uncategorized, StringComparison.OrdinalIgnoreCase))
                rows = rows.Where(e => e.CategoryId is null && string.IsNullOrWhiteSpace(e.Category));
            else if (Guid.TryParse(categoryId, out var cat))
                rows = rows.Where(e => e.CategoryId == cat);
        }
        if (payerId is { } payer) rows = rows.Where(e => e.PaidByUserId == payer);
        // Keeps an expense if the person shares in it, whether or not they also paid.
        if (participantId is { } who) rows = rows.Where(e => e.Participants.Any(p => p.UserId == who));
        if (activityId is { } pinned) rows = rows.Where(e => e.ActivityId == pinned);
        // Newest first, with creation time breaking ties within the same expense date.
        return rows.OrderByDescending(e => e.ExpenseDate).ThenByDescending(e => e.CreatedAt);
    }

    /// <summary>Whole days, inclusive, ends swapped when they arrive the wrong way round.</summary>
    public static (DateTime? From, DateTime? To) NormalizePeriod(DateTime? from, DateTime? to)
    {
        var f = from?.Date;
        var t = to?.Date;
        // Swaps only when both ends are given; a single end stays open on the other side.
        if (f is not null && t is not null && f > t) (f, t) = (t, f);
        return (f, t);
    }
}
