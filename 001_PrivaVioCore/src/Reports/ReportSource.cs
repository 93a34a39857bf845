using System;
using System.Collections.Generic;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Reports;

/// <summary>
/// The raw material of a report, nothing more.
///
/// <see cref="RequesterId"/> and <see cref="RequesterName"/> identify the member the report is
/// generated for.
/// </summary>
public sealed class ReportSource
{
    public required Group Group { get; init; }

    /// <summary>The expenses of the requested range.</summary>
    public required IReadOnlyList<Expense> Expenses { get; init; }

    public required IReadOnlyList<Settlement> Settlements { get; init; }
    public IReadOnlyList<Activity> Activities { get; init; } = Array.Empty<Activity>();
    public IReadOnlyList<ExpenseCategory> Categories { get; init; } = Array.Empty<ExpenseCategory>();

    /// <summary>Net balance per member.</summary>
    public required IReadOnlyDictionary<Guid, decimal> Balances { get; init; }

    /// <summary>Suggested settlement transfers.</summary>
    public required IReadOnlyList<SettlementSuggestionDto> Suggestions { get; init; }

    /// <summary>Expenses with an open dispute.</summary>
    public ISet<Guid> ExpensesInReview { get; init; } = new HashSet<Guid>();

    /// <summary>
    /// The member the report is written for, kept beside the group data so the report can single
    /// out that member's own position.
    /// </summary>
    public required Guid RequesterId { get; init; }
    public required string RequesterName { get; init; }
}
