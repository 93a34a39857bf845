using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>
/// Activity counts behind the prompts. Kept separate from the eligibility rules: the counting is a
/// query's job, the deciding is a pure function's.
/// </summary>
public sealed record UserActivityStats(
    DateOnly? FirstActiveDay,
    DateTime AccountCreatedAt,
    int ActiveDays,
    int RecentActiveDays,
    int ExpensesRecorded,
    int LargestActiveGroupSize);

/// <summary>What the app is told about who may be asked what.</summary>
public sealed record FeedbackEligibilityResult(
    bool IsActiveUser,
    bool EligibleForSatisfactionPrompt,
    bool EligibleForReviewRequest,
    string? Reason);

/// <summary>
/// Which account may be asked the feedback questions, and when.
///
/// Deliberately pure, so the rules can be pinned down without a database. The thresholds are tuning
/// knobs in configuration, defaulted by <see cref="FeedbackOptions"/>.
/// </summary>
public static class FeedbackEligibility
{
    public static FeedbackEligibilityResult Evaluate(
        User user, UserActivityStats stats, FeedbackOptions options, DateOnly today, DateTime utcNow,
        int? appMajorVersion)
    {
        // An account that is not an active user is refused both prompts, with the activity reason.
        var reason = ActiveUserReason(stats, options, today);
        if (reason != null)
            return new FeedbackEligibilityResult(false, false, false, reason);

        var satisfactionReason = SatisfactionReason(user, options, utcNow, appMajorVersion);
        // TotalDays is fractional, so the interval is measured to the moment, not by calendar
        // days.
        var reviewReason = user.ReviewRequestLastAt is { } last && (utcNow - last).TotalDays < options.ReviewIntervalDays
            ? "review_interval"
            : null;

        // When both prompts are blocked, the satisfaction reason is the one reported.
        return new FeedbackEligibilityResult(true, satisfactionReason == null, reviewReason == null, satisfactionReason ?? reviewReason);
    }

    /// <summary>Why the account does not yet count as an active user, or null when it does.</summary>
    public static string? ActiveUserReason(UserActivityStats stats, FeedbackOptions options, DateOnly today)
    {
        var created = DateOnly.FromDateTime(stats.AccountCreatedAt);
        // The earlier of the first active day and the creation day is used, so activity logged
        // before creation still counts toward the wait.
        var firstUse = stats.FirstActiveDay is { } first && first < created ? first : created;
        // For example, first use on the 1st and today on the 22nd gives 21 days, which meets the
        // default of 21.
        var daysSinceFirstUse = today.DayNumber - firstUse.DayNumber;
        // The checks run in a fixed order, and only the first one that fails is reported.
        if (daysSinceFirstUse < options.MinDaysSinceFirstUse) return "too_new";
        if (stats.ActiveDays < options.MinActiveDays) return "too_few_active_days";
        if (stats.RecentActiveDays < options.MinRecentActiveDays) return "not_recently_active";
        if (stats.ExpensesRecorded < options.MinExpensesRecorded) return "too_few_expenses";
        if (stats.LargestActiveGroupSize < options.MinActiveGroupMembers) return "no_shared_group";
        return null;
    }

    private static string? SatisfactionReason(User user, FeedbackOptions options, DateTime utcNow, int? appMajorVersion)
    {
        // An explicit opt-out blocks the prompt regardless of the interval or the version.
        if (user.SatisfactionPromptDisabled) return "satisfaction_disabled";
        if (user.SatisfactionPromptLastShownAt is { } last && (utcNow - last).TotalDays < options.SatisfactionIntervalDays)
            return "satisfaction_interval";

        // A new major version re-opens the question.
        return user.SatisfactionPromptDismissCount >= options.MaxSatisfactionDismissals && !IsNewMajor(user, appMajorVersion)
            ? "satisfaction_dismissed"
            : null;
    }

    /// <summary>Is the app's major version newer than the one the user last dismissed the prompt on?</summary>
    public static bool IsNewMajor(User user, int? appMajorVersion) =>
        appMajorVersion is { } current && user.SatisfactionPromptDismissAppMajor is { } dismissed && current > dismissed;

    /// <summary>The leading number of a "MAJOR.MINOR.PATCH" version, for the re-ask-on-new-major rule.</summary>
    public static int? MajorVersion(string? appVersion)
    {
        if (string.IsNullOrWhiteSpace(appVersion)) return null;
        // Only the text before the first '.', '-' or '+' is read. For example, "3.2.1-beta" gives
        // 3, and "v3.2" gives null because "v3" does not parse.
        var head = appVersion.Trim().Split('.', '-', '+')[0];
        return int.TryParse(head, out var major) && major >= 0 ? major : null;
    }

    /// <summary>
    /// The day an events call counts for. The client's civil date is used when it agrees with the server,
    /// or is only a day off. A missing, unreadable or further-off date falls back to the UTC date.
    /// </summary>
    public static DateOnly ResolveActivityDay(string? clientDate, DateTime utcNow)
    {
        var server = DateOnly.FromDateTime(utcNow);
        // For example, with a server date of 2-Mar, a client date of 1-Mar or 3-Mar is accepted
        // and 4-Mar falls back to 2-Mar. The one-day margin covers clients whose time zone is
        // ahead of or behind UTC.
        if (!string.IsNullOrWhiteSpace(clientDate)
            && DateOnly.TryParseExact(clientDate.Trim(), "yyyy-MM-dd", out var d)
            && Math.Abs(d.DayNumber - server.DayNumber) <= 1)
            return d;
        return server;
    }
}
