namespace PrivaVio.MAUI.Services;

/// <summary>
/// Hands the expense to highlight when returning from AddExpensePage (save or delete).
/// Consumed on the source (home) page's OnAppearing so the highlight survives data refreshes.
/// </summary>
public static class ExpenseHighlight
{
    private static Guid? _id;
    private static DateTime _markedAt;

    public static void Mark(Guid expenseId)
    {
        _id = expenseId;
        _markedAt = DateTime.UtcNow;
    }

    /// <summary>True once (and clears) if this expense was the one just edited.</summary>
    public static bool Take(Guid expenseId)
    {
        // A different id leaves the mark in place, so the expense that was marked can still claim
        // it later.
        if (_id != expenseId)
            return false;
        _id = null;
        // The mark is cleared even when it has expired, so an expired mark never highlights.
        return DateTime.UtcNow - _markedAt <= MaxAge;
    }

    // Enough for slow-loading pages (e.g. an upcoming trip's pending-items fetch still
    // running when the card is rebuilt), while a stale mark can't flash hours later.
    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);
}
