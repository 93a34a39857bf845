/*
 * Holds a flat, immutable summary of one expense, where the trailing optional values default to
 * null, zero or false, except IsEqualSplit, which defaults to true.
 */
using System;

namespace PrivaVio.Core.DTOs;

/// <summary>
/// As a positional record it compares by value, and any new parameter without a default must go
/// before Category, since C# requires optional parameters to come last.
/// </summary>
public record ExpenseSummaryDto(
    Guid Id,
    string Description,
    decimal Amount,
    string Currency,
    string PaidByUserName,
    Guid PaidByUserId,
    Guid CreatedByUserId,
    DateTime ExpenseDate,
    string? Category = null,
    Guid? CategoryId = null,
    Guid? ActivityId = null,
    string? ActivityName = null,
    int ParticipantCount = 0,
    bool IsEqualSplit = true,
    int OpenDisputes = 0,
    decimal? MyShare = null,
    bool HasReceipt = false,
    decimal? OriginalAmount = null,
    string? OriginalCurrency = null,
    bool IsRecurring = false,
    bool IsAmountPending = false,
    decimal? EstimatedAmount = null);
