using PrivaVio.Core.DTOs;

namespace PrivaVio.MAUI.Services;

/// <summary>What the store counts - the product, plus the proof of payment the server will
/// verify. Pending is a payment that has not gone through yet.</summary>
public sealed record StorePurchase(string ProductId, string PurchaseToken, bool Pending, string? GroupId = null);

public enum StorePurchaseStatus { Success, Canceled, Unavailable, Pending, Error }

/// <summary>The device's store: its offers, buying, and the purchases it holds.</summary>
public interface IStoreBilling
{
	string? Store { get; }
	bool IsSupported { get; }
	string ApiPath { get; }
	Task<IReadOnlyList<StoreOffer>> GetOffersAsync(IEnumerable<StoreProductDto> products);
	Task<StorePurchaseResult> PurchaseAsync(StoreOffer offer, string accountId, string profileId);
	Task<IReadOnlyList<StorePurchase>> GetOwnedPurchasesAsync();
	Task<IReadOnlyList<StorePurchase>> RestoreAsync();
	Task FinishAsync(IReadOnlyList<string> transactionIds);
}

/// <summary>One product at the price the store charges this person here, in the currency it
/// charges - what a buying button shows, and what the purchase is of.</summary>
public sealed record StoreOffer(string Plan, string ProductId, string? BasePlanId,
	string? ProductType, string Price, string OfferToken);

/// <summary>What the store settled on - the purchases an order left in hand, its status, and
/// what to say when there are none.</summary>
public sealed record StorePurchaseResult(StorePurchaseStatus Status,
	IReadOnlyList<StorePurchase> Purchases, string? Detail = null)
{
	/// <summary>
	/// A result with no purchases, for outcomes that left nothing in hand.
	/// </summary>
	public static StorePurchaseResult Of(StorePurchaseStatus status, string? detail = null)
		=> new(status, Array.Empty<StorePurchase>(), detail);
}

/// <summary>Used where there is no store. Offers nothing, owns nothing, and returns
/// <see cref="StorePurchaseStatus.Unavailable"/> on the buying, so a button built for it
/// learns there was nothing to buy.</summary>
public sealed class NoStoreBilling : IStoreBilling
{
	/// <summary>
	/// No store name and no support, so callers can hide buying entirely.
	/// </summary>
	public string? Store => null;
	public bool IsSupported => false;
	public string ApiPath => string.Empty;

	public Task<IReadOnlyList<StoreOffer>> GetOffersAsync(IEnumerable<StoreProductDto> products)
		=> Task.FromResult<IReadOnlyList<StoreOffer>>(Array.Empty<StoreOffer>());

	/// <summary>
	/// Always Unavailable, whatever the offer, account or profile.
	/// </summary>
	public Task<StorePurchaseResult> PurchaseAsync(StoreOffer offer, string accountId, string profileId)
		=> Task.FromResult(StorePurchaseResult.Of(StorePurchaseStatus.Unavailable));

	/// <summary>
	/// An empty list, so restoring finds nothing and changes nothing.
	/// </summary>
	public Task<IReadOnlyList<StorePurchase>> GetOwnedPurchasesAsync()
		=> Task.FromResult<IReadOnlyList<StorePurchase>>(Array.Empty<StorePurchase>());

	public Task<IReadOnlyList<StorePurchase>> RestoreAsync() => GetOwnedPurchasesAsync();

	/// <summary>There is nothing to finish without a store.</summary>
	public Task FinishAsync(IReadOnlyList<string> transactionIds) => Task.CompletedTask;
}
