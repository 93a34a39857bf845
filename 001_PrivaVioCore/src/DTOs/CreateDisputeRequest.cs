/*
 * Record for a dispute request, carrying a reason and a message string.
 */
namespace PrivaVio.Core.DTOs;

public record CreateDisputeRequest(string Reason, string Message);
