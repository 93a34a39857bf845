using System.ComponentModel.DataAnnotations;

namespace PrivaVio.Core.DTOs;

// ---------------------------------------------------------------------------
// Dispute — request types (M39)
// ---------------------------------------------------------------------------

/// <summary>Participant disputes a transaction.</summary>
public record CreateDisputeRequest(string Reason, string Message);


/// <summary>Admin resolves an open dispute with a decision and a note.</summary>
public record ResolveDisputeRequest(string Decision, string Note, bool RemoveParticipant = false);
