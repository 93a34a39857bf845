/*
 * Pairs a participant ID with a name, listed in InvitePreviewDto.OpenSpots.
 */
namespace PrivaVio.Core.DTOs;

public record OpenSpotDto(Guid ParticipantId, string Name);
