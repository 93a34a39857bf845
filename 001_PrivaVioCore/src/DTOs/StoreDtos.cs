/*
 * Records carrying store purchase data: per-plan product configuration, a prepare request and
 * reply, and a Google Play purchase submission.
 */
namespace PrivaVio.Core.DTOs;

public record StoreProductDto(
    string Plan,
    string ProductId,
    string BasePlanId,
    string ProductType);

public record StoreConfigDto(
    string Store,
    bool Enabled,
    List<StoreProductDto> Products);

/// <summary>
/// GroupId may be omitted; it then defaults to null.
/// </summary>
public record StorePrepareRequest(string Plan, Guid? GroupId = null);

public record StorePrepareDto(
    string Plan,
    string ProductId,
    string BasePlanId,
    string ProductType,
    string AccountId,
    string ProfileId);

public record GooglePlayPurchaseRequest(string ProductId, string PurchaseToken);
