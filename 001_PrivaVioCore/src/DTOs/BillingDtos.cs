/*
 * Immutable billing records: restore requests wrap lists of single purchases, and one result
 * record reports outcome, plan, optional group and billing state.
 */
namespace PrivaVio.Core.DTOs;

// --- Android (Google Play) -------------------------------------------------

public record GooglePlayRestoreRequest(List<GooglePlayPurchaseRequest> Purchases);

// --- iOS (App Store / StoreKit 2) -------------------------------------------

public record AppStorePurchaseRequest(string ProductId, string TransactionId, Guid? GroupId = null);

public record AppStoreRestoreRequest(List<AppStorePurchaseRequest> Purchases);

/// <summary>
/// Finished is optional and defaults to null when omitted.
/// </summary>
public record StorePurchaseResultDto(string Outcome, string Plan, Guid? GroupId, BillingMeDto Me,
    List<string>? Finished = null);
