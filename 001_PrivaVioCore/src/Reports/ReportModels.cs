using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivaVio.Core.Reports;

/// <summary>Valid values for <see cref="ReportRequest.Kind"/>.</summary>
public static class ReportKinds
{
    public const string Summary = "summary";
    public const string Expenses = "expenses";
    public const string Personal = "personal";
    public const string Monthly = "monthly";
    public const string Activity = "activity";
    public const string Payments = "payments";

    /// <summary>
    /// Any new kind constant must also be added here, or IsValid will reject it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        new[] { Summary, Expenses, Personal, Monthly, Activity, Payments };

    /// <summary>
    /// The match is exact and ordinal, so "Summary" with a capital letter is rejected. Null is
    /// rejected before Contains is reached.
    /// </summary>
    public static bool IsValid(string kind) => kind != null && All.Contains(kind);
}

/// <summary>
/// Parameters shared by every report request.
/// </summary>
public sealed record ReportRequest
{
    /// <summary>Which report to build. One of <see cref="ReportKinds"/>; defaults to summary.</summary>
    public string Kind { get; init; } = ReportKinds.Summary;

    /// <summary>Lower bound on the expense date.</summary>
    public DateTime? From { get; init; }

    /// <summary>Upper bound on the expense date.</summary>
    public DateTime? To { get; init; }

    /// <summary>Restrict to expenses of this category.</summary>
    public string? CategoryId { get; init; }

    /// <summary>Restrict to expenses added by this person.</summary>
    public Guid? PayerId { get; init; }

    /// <summary>Restrict to expenses shared by this person.</summary>
    public Guid? ParticipantId { get; init; }

    /// <summary>Restrict to this activity.</summary>
    public Guid? ActivityId { get; init; }

    /// <summary>The person a personal statement is about.</summary>
    public Guid? PersonId { get; init; }

    /// <summary>Whether expense lines are written into the export.</summary>
    public bool IncludeExpenses { get; init; } = true;

    /// <summary>Language code.</summary>
    public string? Language { get; init; }
}

/// <summary>
/// Shared shape of a built report.
/// </summary>
public sealed class ReportModel
{
    public required string Kind { get; init; }
    public required string Language { get; init; }
    public required string Currency { get; init; }
    /// <summary>
    /// Unlike the required strings, this falls back to "general" when it is not set.
    /// </summary>
    public string GroupKind { get; init; } = "general";
    public required string GroupName { get; init; }
    public DateTime? GroupStart { get; init; }
    public DateTime? GroupEnd { get; init; }
    public decimal? Budget { get; init; }
    public bool GroupArchived { get; init; }
    public required string GeneratedBy { get; init; }
    /// <summary>
    /// This is taken when the model is constructed, in UTC, unless an initializer sets it.
    /// </summary>
    public DateTime GeneratedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Human-readable description of the active filters.</summary>
    public IReadOnlyList<string> Filters { get; init; } = Array.Empty<string>();
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }

    /// <summary>Activity name or person name a report is "about", when applicable.</summary>
    public string? SubjectName { get; init; }
    public Guid? SubjectId { get; init; }

    /// <summary>
    /// People and the collections below start as empty arrays, never null, so callers can enumerate
    /// them without a null check.
    /// </summary>
    public IReadOnlyList<ReportPerson> People { get; init; } = Array.Empty<ReportPerson>();
    public IReadOnlyList<ReportTransfer> Transfers { get; init; } = Array.Empty<ReportTransfer>();

    /// <summary>Spend by category.</summary>
    public IReadOnlyList<ReportLine> Categories { get; init; } = Array.Empty<ReportLine>();

    /// <summary>Spend by activity.</summary>
    public IReadOnlyList<ReportLine> Activities { get; init; } = Array.Empty<ReportLine>();

    public IReadOnlyList<ReportMonth> Months { get; init; } = Array.Empty<ReportMonth>();
    public IReadOnlyList<ReportExpense> Expenses { get; init; } = Array.Empty<ReportExpense>();
    public IReadOnlyList<ReportPending> Pending { get; init; } = Array.Empty<ReportPending>();

    /// <summary>
    /// This is kept apart from GroupTotalSpent so that a filtered report can show its own total
    /// next to the whole group's total.
    /// </summary>
    public decimal TotalSpent { get; init; }
    public decimal GroupTotalSpent { get; init; }
    /// <summary>
    /// Sums only positive balances, so the figure counts what creditors are still owed, not the
    /// debts. Balances up to 0.005 are skipped as rounding noise, and the sum is rounded to cents.
    /// For balances of 12.50, 0.004 and -12.50 the result is 12.50.
    /// </summary>
    public decimal OpenAmount => Math.Round(People.Where(p => p.Balance > 0.005m).Sum(p => p.Balance), 2);
    public int ExpenseCount { get; init; }

    /// <summary>
    /// This mirrors ReportRequest.IncludeExpenses and defaults to true in the same way.
    /// </summary>
    public bool IncludeExpenses { get; init; } = true;

    /// <summary>Optional free text.</summary>
    public string? Notes { get; init; }

    /// <summary>Recorded payments.</summary>
    public IReadOnlyList<ReportPayment> Payments { get; init; } = Array.Empty<ReportPayment>();
}

/// <summary>One person's money position at the end of a report range.</summary>
public sealed record ReportPerson(
    Guid UserId, string Name,
    decimal Paid, decimal Share, decimal PaymentsSent, decimal PaymentsReceived, decimal Balance,
    bool WithoutApp = false, string Status = "active");

/// <summary>
/// One suggested settle-up transaction.
/// </summary>
public sealed record ReportTransfer(
    Guid FromUserId, string FromName, Guid ToUserId, string ToName, decimal Amount,
    string? Iban = null, string? Beneficiary = null, string? Reference = null,
    string? QrPayload = null, string? PaymentUrl = null);
