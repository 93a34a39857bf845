/*
 * Carries one group expense as an immutable positional record, with payer, participants and
 * optional receipt, dispute, currency, series and pending-amount details.
 */
using System;
using System.Collections.Generic;

namespace PrivaVio.Core.DTOs;

/// <summary>
/// Everything from ActivityId on has a default, so callers can omit it: equal split, no disputes,
/// no receipt, no conversion, not pending. Record equality compares Participants by list reference,
/// not by its contents.
/// </summary>
public record ExpenseDto(
    Guid Id,
    Guid GroupId,
    string Description,
    decimal Amount,
    string Currency,
    Guid PaidByUserId,
    string PaidByUserName,
    Guid CreatedByUserId,
    DateTime ExpenseDate,
    DateTime CreatedAt,
    string? Category,
    Guid? CategoryId,
    string? Notes,
    List<ExpenseParticipantDto> Participants,
    Guid? ActivityId = null,
    string? ActivityName = null,
    bool IsEqualSplit = true,
    int OpenDisputes = 0,
    bool HasReceipt = false,
    DateTime? ReceiptUploadedAt = null,
    // Foreign-currency fields
    decimal? OriginalAmount = null,
    string? OriginalCurrency = null,
    decimal? ExchangeRate = null,
    DateTime? ExchangeRateDate = null,
    string? ExchangeRateSource = null,
    // Recurring series link
    Guid? RecurringSeriesId = null,
    // Amount-pending state
    bool IsAmountPending = false,
    decimal? EstimatedAmount = null,
    bool AmountRemindersOff = false,
    DateTime? AmountCompletedAt = null);
