namespace PrivaVio.Core.DTOs;

/// <summary>
/// Response for redeeming a gift code.
/// </summary>
public record RedeemGiftResponse(string Plan, Guid? GroupId, DateTime? ExpiresAt);
