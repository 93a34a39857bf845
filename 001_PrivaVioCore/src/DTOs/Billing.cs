using System.ComponentModel.DataAnnotations;

namespace PrivaVio.Core.DTOs;

// ---------------------------------------------------------------------------
// Billing — purchase restore and purchase result DTOs (M38)
// ---------------------------------------------------------------------------

public record GooglePlayRestoreRequest(List<GooglePlayPurchaseRequest> Purchases);

// Group-scoped result of a store purchase. Outcome tells the device whether the
// group was unlocked; GroupId is null when no group is involved.
public record StorePurchaseResultDto(string Outcome, string Plan, Guid? GroupId, BillingMeDto Me);
