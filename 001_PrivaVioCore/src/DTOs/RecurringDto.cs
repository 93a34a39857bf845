/*
 * Defines two data records for recurring series: an update request and a read-side shape that
 * carries a series' schedule, payer, split, booking count and pause or end state.
 */
using System;

namespace PrivaVio.Core.DTOs;

/// <summary>
/// Every parameter has a default, so a caller can name only the values it sets and leave the rest
/// null or false.
/// </summary>
public record UpdateRecurringRequest(
    string? Description = null,
    decimal? Amount = null,
    string? Frequency = null,
    int? Interval = null,
    DateTime? EndDate = null,
    bool ClearEndDate = false,
    bool? IsPaused = null,
    DateTime? StartDate = null);

/// <summary>
/// As a positional record, two instances compare equal when all of these values match.
/// </summary>
public record RecurringSeriesDto(
    Guid Id,
    Guid GroupId,
    string Kind,
    string Description,
    decimal Amount,
    string Currency,
    Guid PaidByUserId,
    string PaidByName,
    Guid? ToUserId,
    string? ToName,
    bool IsEqualSplit,
    int ParticipantCount,
    Guid? CategoryId,
    string Frequency,
    int Interval,
    DateTime StartDate,
    DateTime? EndDate,
    DateTime? NextDate,
    int BookedCount,
    bool IsPaused,
    string? PauseReason,
    bool IsActive,
    DateTime? EndedAt,
    Guid CreatedByUserId,
    bool CanEdit);
