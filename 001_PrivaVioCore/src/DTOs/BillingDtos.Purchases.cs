/*
 * Positional records carry billing data: each purchase as an entitlement, a summary of whether the
 * user has Pro, a checkout request for a plan and optional group, and what the frontend needs to
 * open a checkout.
 */
namespace PrivaVio.Core.DTOs;

public record EntitlementDto(
    Guid Id,
    string Kind,
    string Plan,
    Guid? GroupId,
    string? GroupName,
    string Source,
    string Status,
    bool Active,
    DateTime? ExpiresAt,
    bool WillRenew,
    bool IsLifetime,
    string? ManageUrl,
    DateTime CreatedAt);

public record BillingMeDto(bool HasPro, string? ProVia, List<EntitlementDto> Purchases);

/// <summary>
/// GroupId defaults to null, so callers may pass only a plan.
/// </summary>
public record CheckoutRequest(string Plan, Guid? GroupId = null);

/// <summary>What the frontend needs to open a checkout.</summary>
public record CheckoutSessionDto(
    string? PriceId,
    string? ClientToken,
    string Environment,
    string? Email,
    Dictionary<string, string> CustomData,
    string SuccessUrl);
