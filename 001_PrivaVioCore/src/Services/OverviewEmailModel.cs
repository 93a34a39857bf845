namespace PrivaVio.Core.Services;

/// <summary>
/// All data for the periodic expense overview email of one user.
/// Balances: per member, in the group's currency (positive = group owes this person).
/// </summary>
public sealed record OverviewEmailModel
{
    public required string Language { get; init; }
    public required string Currency { get; init; }
    public required string GroupName { get; init; }
    public required string SenderName { get; init; }
    public required Guid RecipientId { get; init; }
    public required string RecipientName { get; init; }
    /// <summary>Absolute base URL (protocol + host) used to build links.</summary>
    public required string PublicBaseUrl { get; init; }
    /// <summary>
    /// Defaults to the moment the model is created, not when the email is sent.
    /// </summary>
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;

    public bool IsArchived { get; init; }
    /// <summary>
    /// From and To are optional; either may be null.
    /// </summary>
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public string? PersonalMessage { get; init; }
    /// <summary>True, if the recipient is managed (locked: no login, no write rights).</summary>
    public bool RecipientIsManaged { get; init; }
    /// <summary>Name of the parent that manages the recipient (only with RecipientIsManaged).</summary>
    public string? ManagerName { get; init; }
    /// <summary>Presigned unsubscribe link (managers of managed users only).</summary>
    public string? UnsubscribeUrl { get; init; }
    /// <summary>If set: this email is an informational copy for a MANAGER about a managed overview.</summary>
    public string? CopyForManagerName { get; init; }

    // Period ledger
    public decimal TotalSpent { get; init; }
    public int ExpenseCount { get; init; }
    public decimal RecipientPaid { get; init; }
    public decimal RecipientShare { get; init; }
    public IReadOnlyList<OverviewBalance> Balances { get; init; } = Array.Empty<OverviewBalance>();
    public IReadOnlyList<OverviewTransfer> Transfers { get; init; } = Array.Empty<OverviewTransfer>();
    public IReadOnlyList<OverviewCategory> Categories { get; init; } = Array.Empty<OverviewCategory>();
    public IReadOnlyList<OverviewExpense> Expenses { get; init; } = Array.Empty<OverviewExpense>();
    /// <summary>
    /// When false, the expense list is left out; OmittedExpenses counts expenses not listed.
    /// </summary>
    public bool IncludeExpenses { get; init; } = true;
    public int OmittedExpenses { get; init; }
    public IReadOnlyList<OverviewPending> PendingExpenses { get; init; } = Array.Empty<OverviewPending>();

    /// <summary>
    /// Sums only the positive balances, the total the group owes its creditors, skipping values at
    /// or under 0.005 so rounding leftovers do not count. Example: balances 12.50, -12.50 and 0.004
    /// give 12.50.
    /// </summary>
    public decimal OpenAmount
        => Math.Round(Balances.Where(b => b.Balance > 0.005m).Sum(b => b.Balance), 2);

    /// <summary>
    /// Falls back to 0 when the recipient has no balance row, so a missing row reads as settled.
    /// </summary>
    public decimal RecipientBalance
        => Balances.FirstOrDefault(b => b.UserId == RecipientId)?.Balance ?? 0;
}

/// <summary>One balance row (period balance per member in the group currency).</summary>
public sealed record OverviewBalance(Guid UserId, string Name, decimal Balance);
