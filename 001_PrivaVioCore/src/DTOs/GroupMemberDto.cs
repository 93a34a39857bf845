namespace PrivaVio.Core.DTOs;

/// <summary>
/// A member of a group as the client sees it. Role is "Owner", "Admin" or "Member"; Status is
/// "active" or "left". Managed participants (people without the app) have IsManaged set.
/// </summary>
public record GroupMemberDto(
    Guid UserId,
    string DisplayName,
    string Email,
    string Role,
    string Status = "active",
    string? AvatarUrl = null,
    bool IsManaged = false,
    bool IsSharedAccount = false,
    bool CanManage = false,
    bool ClaimPending = false,
    string? ContactEmail = null,
    bool EmailOptedOut = false,
    bool HasIban = false,
    string? Language = null,
    string? Note = null,
    string? ManagedByName = null,
    Guid? ManagedByUserId = null,
    bool PayViaManager = false,
    decimal SplitWeight = 1m);
