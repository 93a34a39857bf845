/*
 * Carries a claim invite's message, code, URL and email-delivery outcome.
 */
namespace PrivaVio.Core.DTOs;

public record ClaimInviteResponse(string Message, bool EmailSent, string ClaimCode, string InviteUrl, string? EmailError = null);
