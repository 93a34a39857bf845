using System.Text.Json.Serialization;

namespace PrivaVio.Core.DTOs;

/// <summary>
/// A request that omits RemoveParticipant defaults to false, so the participant stays.
/// </summary>
public record ResolveDisputeRequest(string Decision, string Note, bool RemoveParticipant = false);

/// <summary>
/// The Can flags reflect the current user's permissions.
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
