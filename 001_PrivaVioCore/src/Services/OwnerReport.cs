/*
 * Holds one immutable snapshot of owner-facing statistics for a single day, grouped into accounts,
 * activity, groups, expenses, settlements, purchases, storage, feedback and per-category
 * breakdowns. Every property is init-only, so a report is filled in once through an object
 * initializer and cannot change afterwards.
 */
namespace PrivaVio.Core.Services;

public sealed class OwnerReport
{
    /// <summary>
    /// Day and IsToday are set independently by whoever builds the report, and nothing here checks
    /// that they agree; GeneratedAtUtc records the build instant in UTC.
    /// </summary>
    public DateOnly Day { get; init; }
    public DateTime GeneratedAtUtc { get; init; }
    public bool IsToday { get; init; }

    public int AccountsTotal { get; init; }
    public int AccountsNewDay { get; init; }
    public int AccountsNewWeek { get; init; }
    public int AccountsNewPreviousWeek { get; init; }
    /// <summary>
    /// Stored as a whole number, so any fractional part of the percentage is gone by the time it
    /// reaches this property; no range is enforced here.
    /// </summary>
    public int ConfirmedPercent { get; init; }

    public int ActiveDay { get; init; }
    public int ActiveWeek { get; init; }
    public int ActivePreviousWeek { get; init; }
    public int Active30Days { get; init; }

    public int GroupsTotal { get; init; }
    public int GroupsNewDay { get; init; }
    public int GroupsNewWeek { get; init; }
    public int GroupsNewPreviousWeek { get; init; }
    public int GroupsWithExpensesWeek { get; init; }
    public int ParticipantsWithoutAppNewWeek { get; init; }

    public int ExpensesTotal { get; init; }
    public int ExpensesDay { get; init; }
    public int ExpensesWeek { get; init; }
    public int ExpensesPreviousWeek { get; init; }

    public int SettlementsDay { get; init; }
    public int SettlementsWeek { get; init; }
    public int SettlementsPreviousWeek { get; init; }

    public int PurchasesDay { get; init; }
    public int PurchasesWeek { get; init; }
    /// <summary>
    /// Money totals use decimal, so base-10 amounts are kept exactly rather than rounded to the
    /// nearest binary fraction.
    /// </summary>
    public decimal GrossDay { get; init; }
    public decimal GrossWeek { get; init; }
    public decimal GrossTotal { get; init; }
    public int ActiveProAccounts { get; init; }

    /// <summary>
    /// Unlike the lists below, Storage has no default value.
    /// </summary>
    public StorageUsage Storage { get; init; }

    public int FeedbackWeek { get; init; }
    /// <summary>
    /// Being nullable, this can report no score at all, which stays distinct from a real average of
    /// zero.
    /// </summary>
    public double? AverageScoreWeek { get; init; }
    public int AccountsDeletedWeek { get; init; }
    public int InactivityWarningsWeek { get; init; }

    /// <summary>
    /// Each list defaults to an empty array, so an initializer that omits a list leaves it empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<ReportCount> NewAccountLanguagesWeek { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportCount> NewGroupKindsWeek { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportAmount> ExpenseAmountsWeek { get; init; } = Array.Empty<ReportAmount>();
    public IReadOnlyList<ReportCount> PurchasesWeekByPlan { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportSales> SalesByChannel { get; init; } = Array.Empty<ReportSales>();
    public IReadOnlyList<ReportFeedback> LatestFeedback { get; init; } = Array.Empty<ReportFeedback>();
    public IReadOnlyList<ReportCount> SharesWeekByChannel { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportCount> SharesWeekByKind { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportCount> JoinsWeekByChannel { get; init; } = Array.Empty<ReportCount>();
    public IReadOnlyList<ReportPoint> NewAccounts30 { get; init; } = Array.Empty<ReportPoint>();
    public IReadOnlyList<ReportPoint> ActiveUsers30 { get; init; } = Array.Empty<ReportPoint>();
    public IReadOnlyList<ReportPoint> Expenses30 { get; init; } = Array.Empty<ReportPoint>();
    public IReadOnlyList<ReportWeek> AccountsPerWeek { get; init; } = Array.Empty<ReportWeek>();
}
