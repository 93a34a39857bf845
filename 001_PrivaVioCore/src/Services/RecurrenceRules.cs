using System;
using System.Collections.Generic;

namespace PrivaVio.Core.Services;

/// <summary>
/// Recurring expenses and allowance schedules — pure, so the frequency rules
/// (weekly / monthly / yearly, until an optional end date) are tested without a database.
///
/// A series is defined by its start date, its frequency, an interval (every N) and an optional
/// end. The occurrences are then just dates computed from the start.
/// </summary>
public static class RecurrenceRules
{
    public const string Weekly = "weekly";
    public const string Monthly = "monthly";
    public const string Yearly = "yearly";

    public static readonly IReadOnlyList<string> Frequencies = new[] { Weekly, Monthly, Yearly };

    /// <summary>
    /// Weekly series run every one or two weeks, monthly ones every one to three months, yearly ones
    /// every year. Pocket-money schedules may not be yearly, and monthly ones must fall every month.
    /// </summary>
    public static bool IsValid(string frequency, int interval, bool pocketMoney = false) => frequency switch
    {
        Weekly => interval is >= 1 and <= 2,
        Monthly => pocketMoney ? interval == 1 : interval is >= 1 and <= 3,
        Yearly => !pocketMoney && interval == 1,
        _ => false,
    };

    /// <summary>
    /// Bounds a schedule's first date, keeping arithmetic and serialisation away from the extremes
    /// of <see cref="DateOnly"/>.
    /// </summary>
    public static readonly DateOnly EarliestStart = new DateOnly(2000, 1, 1);
    public static readonly DateOnly LatestStart = new DateOnly(2100, 12, 31);

    /// <summary>
    /// The occurrence dates of a schedule: always on <paramref name="start"/>, then stepping by the
    /// interval of the frequency. Months and years are added calendar-wise from the start date, so
    /// a schedule that began on the 31st falls on the 30th/29th/28th in shorter months rather than
    /// drifting after the first short month.
    /// </summary>
    public static DateOnly Occurrence(DateOnly start, string frequency, int interval, int index)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        // For example, interval 2 at index 3 gives step 6: six weeks, six months, and so on. An
        // interval of 0 or less counts as 1.
        var step = Math.Max(1, interval) * index; // Every N is stored as N >= 1 but never trusted to be.

        return frequency switch
        {
            Weekly => start.AddDays(7 * step),
            Monthly => AddMonthsKeepingDay(start, step),
            Yearly => AddMonthsKeepingDay(start, 12 * step),
            _ => throw new ArgumentException($"Unknown frequency '{frequency}'.", nameof(frequency)),
        };
    }

    private static DateOnly AddMonthsKeepingDay(DateOnly start, int months)
    {
        // Adds months to the 1st of the month, so the day clamp below sees the target month. A
        // start of 31 Jan plus 1 month gives 28 or 29 Feb, and plus 2 months gives 31 Mar.
        var firstOfMonth = new DateOnly(start.Year, start.Month, 1).AddMonths(months);
        // Clamps to the target month's length. The next occurrence is computed from start again,
        // so the shortened day never carries forward.
        var day = Math.Min(start.Day, DateTime.DaysInMonth(firstOfMonth.Year, firstOfMonth.Month));
        return new DateOnly(firstOfMonth.Year, firstOfMonth.Month, day);
    }

    /// <summary>
    /// The first occurrence strictly after <paramref name="after"/> — the next row a catch-up should
    /// book. Returned as an index so the caller derives the date the same way it did for the others.
    /// </summary>
    public static int FirstIndexAfter(DateOnly start, string frequency, int interval, DateOnly after)
    {
        var index = 0;
        // Scans from index 0 upward. When no occurrence passes `after`, the scan stops at
        // MaxOccurrenceSearch and returns 10000.
        while (Occurrence(start, frequency, interval, index) <= after && index < MaxOccurrenceSearch)
            index++;

        return index;
    }

    /// <summary>True once <paramref name="occurrence"/> lies beyond a schedule's end (inclusive).</summary>
    public static bool IsPastEnd(DateOnly occurrence, DateOnly? end) => end is { } e && occurrence > e;

    /// <summary>
    /// Resolved once per process. If neither id exists on the host, every "today" below is the UTC
    /// day.
    /// </summary>
    private static readonly TimeZoneInfo Brussels = FindBrussels();

    private static TimeZoneInfo FindBrussels()
    {
        // Tries the IANA id and then the Windows id; falls back to UTC when neither is available.
        foreach (var id in new[] { "Europe/Brussels", "Romance Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { continue; }
            catch (InvalidTimeZoneException) { continue; }
        }

        return TimeZoneInfo.Utc;
    }

    /// <summary>
    /// The calendar day in Brussels for a UTC instant — booking follows that day, not the server's.
    /// </summary>
    public static DateOnly TodayInBrussels(DateTime utcNow) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), Brussels));

    /// <summary>Midnight UTC for a calendar day — how the occurrence dates are stored and sent.</summary>
    public static DateTime ToUtcDate(DateOnly day) => day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);

    /// <summary>
    /// Keeps the date part as it stands, with no time-zone conversion. This matches values stored
    /// as midnight UTC by ToUtcDate.
    /// </summary>
    public static DateOnly FromUtcDate(DateTime value) => DateOnly.FromDateTime(value);

    public const int FreeActiveSeries = 1;

    public const int FreeActiveAllowances = 1;

    /// <summary>The most occurrences one catch-up run may book.</summary>
    public const int MaxCatchUp = 12;

    public const int MaxBookOnSave = 2000;

    private const int MaxOccurrenceSearch = 10000;

    /// <summary>
    /// True for the unlock kinds that lift the free limits: "pro" and "club".
    /// </summary>
    public static bool UnlockKindAllowsUnlimited(string unlockKind) => unlockKind is "pro" or "club";
}
