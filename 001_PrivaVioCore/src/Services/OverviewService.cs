/*
 * Declares immutable positional records with value equality that carry overview data: transfers
 * with optional payment details, category counts and totals, expenses, pending items and dated
 * integer points.
 */
using System;

namespace PrivaVio.Core.Services;

public sealed record OverviewTransfer(Guid FromUserId, string FromName, Guid ToUserId, string ToName,
                                      decimal Amount, string? ToIban = null, string? ToIbanHolder = null,
                                      string? QrPayload = null, string? Reference = null);

public sealed record OverviewCategory(string Name, int Count, decimal Amount);

/// <summary>
/// OriginalAmount and OriginalCurrency default to null when omitted, and RecipientShare is nullable
/// too.
/// </summary>
public sealed record OverviewExpense(DateTime Date, string Description, string Category, string PaidBy,
                                     decimal Amount, decimal? RecipientShare, bool PaidByRecipient,
                                     decimal? OriginalAmount = null, string? OriginalCurrency = null);

/// <summary>
/// Estimate is nullable, unlike the Amount fields elsewhere.
/// </summary>
public sealed record OverviewPending(DateTime Date, string Description, string PaidBy,
                                     bool PaidByRecipient, decimal? Estimate);

public sealed record ReportPoint(DateOnly Date, int Value);
