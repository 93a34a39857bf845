/*
 * Previews an invite's group; omitted counts, balance and flags default to zero or false.
 */
namespace PrivaVio.Core.DTOs;

public record InvitePreviewDto(string Kind, Guid GroupId, string GroupName, string Currency, string? ParticipantName = null, int ExpenseCount = 0, int PaymentCount = 0, decimal Balance = 0m, bool AlreadyMember = false, string? ImageUrl = null, List<OpenSpotDto>? OpenSpots = null);
