/*
 * Data shapes for guest links: a request to create a link for one participant, optionally scoped
 * to an expense or activity, and a read model of a link.
 */
namespace PrivaVio.Core.DTOs;

public record CreateGuestLinkRequest(
    Guid ParticipantUserId,
    Guid? ExpenseId = null,
    Guid? ActivityId = null,
    int? ValidDays = null);

/// <summary>
/// IsActive is a stored field and is not computed from ExpiresAt or RevokedAt in this record.
/// </summary>
public record GuestLinkDto(
    Guid Id,
    Guid ParticipantUserId,
    string ParticipantName,
    Guid? ExpenseId,
    string? ScopeName,
    DateTime CreatedAt,
    DateTime ExpiresAt,
    DateTime? RevokedAt,
    DateTime? LastOpenedAt,
    DateTime? ConfirmedAt,
    bool IsActive,
    string? Url = null,
    Guid? ActivityId = null);
