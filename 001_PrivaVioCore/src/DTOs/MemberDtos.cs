namespace PrivaVio.Core.DTOs;

/// <summary>
/// All fields optional; null means no value was supplied for it.
/// </summary>
public record UpdateMemberRequest(
    string? Role = null,
    string? Status = null,
    DateTime? LeftOn = null,
    decimal? SplitWeight = null);

public record TransferOwnershipRequest(Guid NewOwnerUserId);
