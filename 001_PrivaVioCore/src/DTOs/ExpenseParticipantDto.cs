/*
 * Immutable value holding one participant's user id, display name and expense share.
 */
namespace PrivaVio.Core.DTOs;

/// <summary>
/// Weight is optional and is null when the caller omits it.
/// </summary>
public record ExpenseParticipantDto(
    Guid UserId,
    string DisplayName,
    decimal Share,
    decimal? Weight = null
);
