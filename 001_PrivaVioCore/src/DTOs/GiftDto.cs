namespace PrivaVio.Core.DTOs;

/// <summary>
/// Catalog entry for a single plan price, together with whether checkout is
/// available for that plan.
/// </summary>
public record GiftPlanDto(string Plan, decimal PriceEur, bool CheckoutAvailable);

/// <summary>
/// Request body for creating a gift checkout session. <see cref="Plan"/> is required;
/// the rest are optional personalisation.
/// </summary>
public record GiftCheckoutRequest(
    string Plan,
    string? RecipientName = null,
    string? Message = null,
    string? Language = null);

/// <summary>
/// Full gift view. <see cref="Url"/> is the shareable link to redeem the gift.
/// </summary>
public record GiftDto(
    Guid Id,
    string Code,
    string Plan,
    string Status,
    string? RecipientName,
    string? Message,
    string FromName,
    string? Language,
    DateTime CreatedAt,
    DateTime? PaidAt,
    DateTime? ExpiresAt,
    DateTime? RedeemedAt,
    string Url);

/// <summary>
/// Public preview of a gift: who it is from, what plan it grants, and whether it
/// can still be redeemed.
/// </summary>
public record GiftPreviewDto(
    string Code,
    string Plan,
    string Status,
    string FromName,
    string? RecipientName,
    string? Message,
    DateTime? ExpiresAt,
    bool CanRedeem);

/// <summary>Optional body for redeeming a gift.</summary>
public record RedeemGiftRequest(Guid? GroupId = null);
