/*
 * Data shapes for expense disputes: the reason codes a dispute may give, a request to resolve one,
 * and a read-only view of a dispute.
 */
using System.Text.Json.Serialization;

namespace PrivaVio.Core.DTOs;

/// <summary>The reasons a dispute can give; "other" needs a message.</summary>
public static class DisputeReason
{
    public static readonly IReadOnlyList<string> All = ["wrong_amount", "not_involved", "duplicate", "other"];
}

/// <summary>
/// RemoveParticipant defaults to false, so callers that leave it out do not ask for the participant
/// to be removed.
/// </summary>
public record ResolveDisputeRequest(string Decision, string Note, bool RemoveParticipant = false);

/// <summary>
/// The three Can flags travel with the data so a client can decide which actions to offer for this
/// dispute.
/// </summary>
public record DisputeDto(
    Guid Id,
    Guid ExpenseId,
    string ExpenseDescription,
    decimal ExpenseAmount,
    DateTime ExpenseDate,
    Guid RaisedByUserId,
    string RaisedByName,
    bool ViaGuestLink,
    string Reason,
    string? Message,
    string Status,
    string? ResolvedByName,
    string? ResolutionNote,
    DateTime CreatedAt,
    DateTime? ResolvedAt,
    bool CanResolve,
    bool CanWithdraw,
    bool CanRemoveParticipant
);
