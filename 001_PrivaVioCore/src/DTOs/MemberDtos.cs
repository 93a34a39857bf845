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

public record InviteMemberRequest(string Email);

/// <summary>
/// The invite can succeed while its e-mail fails: EmailSent is then false, EmailError may say why,
/// and InviteCode/InviteUrl can be shared by hand.
/// </summary>
public record InviteMemberResponse(bool EmailSent, bool MemberAdded, string Message,
    string? EmailError = null, string? InviteCode = null, string? InviteUrl = null);
