/*
 * Records that carry expense data for creating and updating an expense, each listing participants
 * whose shares are optional.
 */
namespace PrivaVio.Core.DTOs;

/// <summary>
/// Only group, description, amount and participants are required; everything else defaults to null,
/// or false for AmountPending.
/// </summary>
public record CreateExpenseRequest(
    Guid GroupId,
    string Description,
    decimal Amount,
    List<ExpenseParticipantRequest> Participants,
    DateTime? ExpenseDate = null,
    string? Category = null,
    Guid? CategoryId = null,
    string? Notes = null,
    Guid? PaidByUserId = null,
    Guid? ActivityId = null,
    Guid? ClientId = null,
    string? Currency = null,
    decimal? ExchangeRate = null,
    bool AmountPending = false,
    decimal? EstimatedAmount = null);

/// <summary>
/// The first seven parameters have no defaults and must be passed, even as null, and there is no
/// group or client identifier.
/// </summary>
public record UpdateExpenseRequest(
    string? Description,
    decimal? Amount,
    List<ExpenseParticipantRequest>? Participants,
    DateTime? ExpenseDate,
    string? Category,
    Guid? CategoryId,
    string? Notes,
    Guid? PaidByUserId = null,
    Guid? ActivityId = null,
    bool ClearActivity = false,
    string? Currency = null,
    decimal? ExchangeRate = null,
    decimal? EstimatedAmount = null,
    bool? AmountRemindersOff = null);

/// <summary>
/// One participant of an expense: a custom share wins over a weight, which wins over an equal split.
/// </summary>
public record ExpenseParticipantRequest(Guid UserId, decimal? CustomShare = null, decimal? Weight = null);
