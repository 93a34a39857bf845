using PrivaVio.Core.DTOs;

namespace PrivaVio.Core.Services;

/// <summary>Rules of pending amounts.
/// No database access; the caller passes the facts.</summary>
public static class PendingAmountRules
{
    public const int FirstReminderAfterDays = 7;
    public const int ReminderIntervalDays = 7;
    public const int MaxReminders = 4;
    public const int AskCooldownHours = 24;

    /// <summary>Checks a request to create or edit a pending expense.</summary>
    public static object? ValidateCreate(IReadOnlyCollection<ExpenseParticipantRequest> participants,
        string currency, string groupCurrency, decimal? estimate)
    {
        // Any custom share, even on one participant, makes the split unequal.
        if (participants.Any(p => p.CustomShare.HasValue))
            return new { code = "pending_equal_only", message = "While the amount follows, the split must be equal." };
        // Currency codes compare case-insensitively, so "eur" matches "EUR".
        if (!string.Equals(currency, groupCurrency, StringComparison.OrdinalIgnoreCase))
            return new { code = "pending_currency", message = "An amount that follows later must be in the group currency." };
        return ValidateEstimate(estimate);
    }

    /// <summary>The check of an edit. There the request may not carry the participants —
    /// then the split check is skipped and only currency and estimate are checked.</summary>
    public static object? ValidateUpdate(IReadOnlyCollection<ExpenseParticipantRequest>? participants,
        string currency, string groupCurrency, decimal? estimate)
        => ValidateCreate(participants ?? Array.Empty<ExpenseParticipantRequest>(), currency, groupCurrency, estimate);

    private static object? ValidateEstimate(decimal? estimate)
    {
        // Null passes, as does zero; only negatives and amounts above one billion fail.
        if (estimate is < 0m or > ExpenseSplitValidator.MaxAmount)
            return new { code = "estimate_invalid", message = "The estimate must be a positive amount." };
        return null;
    }

    /// <summary>Normalizes the estimate for a pending expense.</summary>
    public static decimal? NormalizeEstimate(decimal? estimate)
        => estimate is > 0m ? decimal.Round(estimate.Value, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>Has the moment of the payer's next reminder come.</summary>
    public static bool ReminderDue(DateTime createdAt, int sent, DateTime? lastSentAt,
        bool remindersOff, DateTime now)
    {
        // After four reminders nothing more is sent, whatever the dates.
        if (remindersOff || sent >= MaxReminders) return false;
        // The first reminder waits seven days after creation even if lastSentAt is already set.
        if (now - createdAt < TimeSpan.FromDays(FirstReminderAfterDays)) return false;
        // Later reminders come at least seven days apart, e.g. days 7, 14, 21 and 28.
        return lastSentAt is null
            || now - lastSentAt.Value >= TimeSpan.FromDays(ReminderIntervalDays);
    }

    /// <summary>May a debtor ask now — at most once per 24 hours
    /// per pair and expense.</summary>
    public static bool CanAsk(DateTime? lastSentAt, DateTime now)
        => lastSentAt is null || now - lastSentAt.Value >= TimeSpan.FromHours(AskCooldownHours);
}
