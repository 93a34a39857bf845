using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Dialogs;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// In-app purchases on the device's store — Google Play or the App Store, whichever
/// runs the app. What was paid is the server's call: this service sends the purchase
/// receipt, shows the result, and never decides an entitlement itself.
/// </summary>
public sealed class InAppPurchases
{
    private readonly IStoreBilling _store;
    private readonly IApiService _api;
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _loc;
    private StoreConfigDto? _config;
    private IReadOnlyList<StoreOffer>? _offers;
    private DateTime _lastSyncUtc = DateTime.MinValue;

    public InAppPurchases(IStoreBilling store, IApiService api, IDialogService dialogs, ILocalizationService loc)
    {
        _store = store;
        _api = api;
        _dialogs = dialogs;
        _loc = loc;
    }

    /// <summary>Raised when the entitlements may have changed.</summary>
    public event EventHandler? PurchasesChanged;

    public bool StoreSupported => _store.IsSupported;
    /// <summary>
    /// An unknown store gives an empty name.
    /// </summary>
    public string StoreName => _store.Store switch { "google_play" => "Google Play", "app_store" => "App Store", _ => string.Empty };
    public bool IsAppStore => _store.Store == "app_store";

    private string T(string key) => _loc.T(key);
    /// <summary>
    /// With ApiPath p, Billing("config") gives "billing/p/config".
    /// </summary>
    private string Billing(string action) => "billing/" + _store.ApiPath + "/" + action;

    /// <summary>App Store wording is its own — same key, platform suffix.</summary>
    private string TS(string key) => _loc.T(IsAppStore ? key + "_ios" : key);

    /// <summary>True when the store is reachable and has at least one live product.</summary>
    public async Task<bool> IsAvailableAsync()
    {
        if (!_store.IsSupported) return false;
        return (await OffersAsync()).Count > 0;
    }

    /// <summary>The store's product catalogue, reused once it is enabled.</summary>
    private async Task<StoreConfigDto?> ConfigAsync()
    {
        // Only an enabled config is cached; a disabled or missing one is fetched again on every
        // call, so enabling the store on the server takes effect without restarting.
        if (_config is { Enabled: true }) return _config;
        var config = await _api.GetAsync<StoreConfigDto>(Billing("config"));
        // A failed fetch (null) keeps any earlier config rather than clearing it.
        if (config is not null) _config = config;
        return config;
    }

    private string UnavailableText()
    {
        // Reads the cached config without fetching. Supported and enabled but with no offers means
        // the store itself is unavailable; anything else is worded as coming soon.
        var store = _config;
        return _store.IsSupported && store is { Enabled: true }
            ? TS("iap_store_unavailable")
            : T("iap_coming_soon");
    }

    public async Task<IReadOnlyList<StoreOffer>> OffersAsync()
    {
        // Only a non-empty list is cached, so an empty result from the store is retried on the
        // next call.
        if (_offers is { Count: > 0 }) return _offers;
        if (!_store.IsSupported) return Array.Empty<StoreOffer>();
        var config = await ConfigAsync();
        if (config is null || !config.Enabled || config.Products.Count == 0) return Array.Empty<StoreOffer>();
        _offers = await _store.GetOffersAsync(config.Products);
        return _offers;
    }

    /// <summary>Buy: the group pass, or Pro.</summary>
    public async Task ShowGroupUpgradeAsync(string groupId, string groupName, bool isManager)
    {
        var offers = await OffersAsync();
        if (offers.Count == 0)
        {
            await _dialogs.AlertAsync(T("limit_reached_title"), UnavailableText());
            return;
        }

        var options = new List<DialogOption>();
        var pass = Offer(offers, "group_pass");
        if (pass is not null)
            options.Add(new DialogOption(pass.Plan, T("iap_plan_group_pass") + " · " + pass.Price, "\uE1A4",
                false, Sentence("iap_pass_f2") + " " + Sentence("iap_pass_once")));
        // The pass is offered to everyone when it exists; only managers also see Pro.
        if (isManager) AddProOptions(offers, options);

        // A member is shown the pass alone; a manager is shown the choice.
        var message = isManager
            ? T("settle_always_free")
            : T("iap_pro_only_managers") + " " + T("settle_always_free");
        // An App Store subscription always discloses the auto-renewal terms.
        if (isManager && IsAppStore) message += " " + T("iap_sub_terms_ios");
        var plan = await _dialogs.ChooseAsync(string.Format(T("iap_unlock_named_group"), groupName), options, message);
        // The group id goes along only with the group pass; Pro is bought without one.
        if (plan is not null) await BuyAsync(plan, plan == "group_pass" ? groupId : null);
    }

    /// <summary>
    /// Buy the group pass from a screen that does not already hold the group's
    /// name and the caller's role.
    /// </summary>
    public async Task ShowGroupUpgradeAsync(string groupId)
    {
        var detail = await _api.GetAsync<GroupDetailDto>("groups/" + groupId);
        await ShowGroupUpgradeAsync(groupId, detail?.Name ?? string.Empty,
            detail?.CurrentUserRole is "Owner" or "Admin");
    }

    /// <summary>Buy Pro, with no group needed.</summary>
    public async Task ShowProAsync()
    {
        var offers = await OffersAsync();
        if (offers.Count == 0)
        {
            await _dialogs.AlertAsync(T("iap_get_pro"), UnavailableText());
            return;
        }

        var options = new List<DialogOption>();
        AddProOptions(offers, options);
        var message = IsAppStore ? Sentence("iap_pro_f1") + " " + T("iap_sub_terms_ios") : T("iap_pro_f1");
        var plan = await _dialogs.ChooseAsync(T("iap_get_pro"), options, message);
        if (plan is not null) await BuyAsync(plan, null);
    }

    private void AddProOptions(IReadOnlyList<StoreOffer> offers, List<DialogOption> options)
    {
        // Yearly is listed before monthly.
        var yearly = Offer(offers, "pro_yearly");
        if (yearly is not null)
            options.Add(new DialogOption(yearly.Plan, T("iap_plan_pro_yearly") + " · " + yearly.Price, "\uE417",
                false, Sentence("iap_pro_f1") + " " + Sentence("iap_yearly_save")));
        var monthly = Offer(offers, "pro_monthly");
        if (monthly is not null)
            options.Add(new DialogOption(monthly.Plan, T("iap_plan_pro_monthly") + " · " + monthly.Price, "\uE417",
                false, T("iap_pro_f1")));
    }

    private static StoreOffer? Offer(IReadOnlyList<StoreOffer> offers, string plan) =>
        offers.FirstOrDefault(o => o.Plan == plan);

    /// <summary>The text as a sentence: a full stop is added unless it already ends in punctuation.</summary>
    private string Sentence(string key)
    {
        var text = T(key).Trim();
        // "Save 20%" becomes "Save 20%."; "Done!" stays as it is.
        return text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? text : text + ".";
    }

    /// <summary>
    /// Buys one plan through the device's store, then hands the receipt to the server.
    /// Returns true when the server confirmed the purchase.
    /// </summary>
    public async Task<bool> BuyAsync(string plan, string? groupId)
    {
        var offer = Offer(await OffersAsync(), plan);
        if (offer is null)
        {
            // The plan is not among the store's live offers.
            await _dialogs.AlertAsync(T("iap_get_pro"), TS("iap_store_unavailable"), DialogKind.Warning);
            return false;
        }

        // The server prepares every purchase; the group goes along when one is given.
        var prepared = await _api.PostAsync<StorePrepareRequest, StorePrepareDto>(Billing("prepare"),
            new StorePrepareRequest(plan, Guid.TryParse(groupId, out var gid) ? gid : null));
        if (prepared is null)
        {
            await ShowPrepareErrorAsync();
            return false;
        }

        var result = await _store.PurchaseAsync(offer, prepared.AccountId, prepared.ProfileId);
        switch (result.Status)
        {
            // The user backed out, so no dialog is shown.
            case StorePurchaseStatus.Canceled:
                return false;
            case StorePurchaseStatus.Unavailable:
                await _dialogs.AlertAsync(T("limit_reached_title"), TS("iap_store_unavailable"), DialogKind.Warning);
                return false;
            // A pending result that still carries purchases falls through to the server, which
            // makes the final call.
            case StorePurchaseStatus.Pending:
                if (result.Purchases.Count == 0)
                {
                    await _dialogs.AlertAsync(T("iap_thanks_title"), TS("iap_pending"), DialogKind.Info);
                    return false;
                }
                break;
            case StorePurchaseStatus.Error:
                CrashLog.Write(new InvalidOperationException(StoreName + " purchase failed: " + result.Detail));
                await _dialogs.AlertAsync(T("iap_failed_title"), TS("iap_failed"), DialogKind.Warning);
                return false;
        }

        // Success and any other status reach this point.
        var verified = await SendAsync(result.Purchases);
        return await ReportAsync(verified, plan, silentWhenNothing: false);
    }

    /// <summary>The known prepare failure codes, worded; unknown ones get the API's text.</summary>
    private async Task ShowPrepareErrorAsync()
    {
        var key = _api.LastErrorCode switch
        {
            "already_pro" => "iap_already_pro",
            "already_unlimited" => "iap_already_unlimited",
            "checkout_unavailable" => "iap_coming_soon",
            "group_archived" => "iap_group_archived",
            _ => null,
        };
        if (key is not null)
            await _dialogs.AlertAsync(T("iap_plan_title"), T(key));
        else
            await _dialogs.ErrorAsync(_api.LastError);
    }

    /// <summary>
    /// Hands the store's purchases to the server for verification.
    /// </summary>
    private async Task<StorePurchaseResultDto?> SendAsync(IReadOnlyList<StorePurchase> purchases)
    {
        StorePurchaseResultDto? result;
        if (IsAppStore)
        {
            // Transactions the server names are finished at the store, only after
            // the server has answered.
            var request = new AppStoreRestoreRequest(purchases.Select(p =>
                new AppStorePurchaseRequest(p.ProductId, p.PurchaseToken,
                    Guid.TryParse(p.GroupId, out var gid) ? gid : null)).ToList());
            result = await _api.PostAsync<AppStoreRestoreRequest, StorePurchaseResultDto>(Billing("restore"), request);
            // Finishing happens only after the server answered and only for the transactions it
            // named, so nothing unrecorded is finished. A finish failure is logged and does not
            // change the result.
            if (result?.Finished is { Count: > 0 } finished)
            {
                try { await _store.FinishAsync(finished); }
                catch (Exception ex) { CrashLog.Write(ex); }
            }
        }
        else
        {
            var request = new GooglePlayRestoreRequest(
                purchases.Select(p => new GooglePlayPurchaseRequest(p.ProductId, p.PurchaseToken)).ToList());
            result = await _api.PostAsync<GooglePlayRestoreRequest, StorePurchaseResultDto>(Billing("restore"), request);
        }
        // 409 is the one API failure with its own answer: the purchase belongs to
        // another account.
        if (result is null && _api.LastStatusCode == 409)
            return new StorePurchaseResultDto("other_account", null, null,
                new BillingMeDto(false, null, new List<EntitlementDto>()), null);
        // Any answered send, including a purchase or an explicit restore, also postpones the next
        // quiet sync by ten minutes.
        if (result is not null) _lastSyncUtc = DateTime.UtcNow;
        return result;
    }

    private async Task<bool> ReportAsync(StorePurchaseResultDto? result, string? plan, bool silentWhenNothing)
    {
        if (result is null)
        {
            if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_failed_title"), TS("iap_failed"), DialogKind.Warning);
            return false;
        }
        switch (result.Outcome)
        {
            case "granted":
            case "updated":
                PurchasesChanged?.Invoke(this, EventArgs.Empty);
                // The server's plan wins over the requested one. A restore passes no plan, so when
                // the server gives none either the Pro text is shown.
                if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_thanks_title"),
                    T((result.Plan ?? plan) == "group_pass" ? "iap_group_done" : "iap_pro_via_own"), DialogKind.Success);
                return true;
            case "duplicate":
                PurchasesChanged?.Invoke(this, EventArgs.Empty);
                if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_plan_title"), T("iap_restore_done"), DialogKind.Success);
                return true;
            case "pending":
                if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_thanks_title"), TS("iap_pending"), DialogKind.Info);
                return false;
            // Shown even when silentWhenNothing is true.
            case "other_account":
                // Always shown: the purchase is held by another account.
                await _dialogs.AlertAsync(T("iap_plan_title"), T("iap_other_account"), DialogKind.Warning);
                return false;
            case "canceled":
                return false;
            default:
                if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_failed_title"), TS("iap_failed"), DialogKind.Warning);
                return false;
        }
    }

    /// <summary>Explicit "Restore my purchases" — reinstall, new phone, family sharing.</summary>
    public async Task RestoreAsync()
    {
        if (!_store.IsSupported) return;
        var owned = await _store.RestoreAsync();
        // An empty restore still reports success and refreshes listeners, so screens recheck
        // entitlements.
        if (owned.Count == 0)
        {
            PurchasesChanged?.Invoke(this, EventArgs.Empty);
            await _dialogs.AlertAsync(T("iap_restore"), T("iap_restore_done"), DialogKind.Success);
            return;
        }
        await ReportAsync(await SendAsync(owned), plan: null, silentWhenNothing: false);
    }

    /// <summary>Quiet catch-up, at most every ten minutes; speaks up only when something new is granted.</summary>
    public async Task SyncQuietlyAsync()
    {
        // The timestamp is set before the work, so a sync that finds nothing or throws still waits
        // the full ten minutes.
        if (!_store.IsSupported || DateTime.UtcNow - _lastSyncUtc < TimeSpan.FromMinutes(10)) return;
        _lastSyncUtc = DateTime.UtcNow;
        try
        {
            // Pending purchases are left out; the server only sees completed ones here.
            var owned = (await _store.GetOwnedPurchasesAsync()).Where(p => !p.Pending).ToList();
            if (owned.Count == 0) return;
            var result = await SendAsync(owned);
            // Only a new grant gets a dialog; "updated" just refreshes listeners, and every other
            // outcome stays silent.
            if (result?.Outcome == "granted") await ReportAsync(result, null, silentWhenNothing: false);
            else if (result?.Outcome == "updated") PurchasesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { CrashLog.Write(ex); }
    }

    public Task<BillingMeDto?> GetMeAsync() => _api.GetAsync<BillingMeDto>("billing/me");

    /// <summary>One entitlement as a sentence: "Pro Monthly · Google Play · renews May 9".</summary>
    public string Describe(EntitlementDto p)
    {
        var name = p.Plan switch
        {
            "group_pass" => T("iap_plan_group_pass"),
            "pro_monthly" => T("iap_plan_pro_monthly"),
            "pro_yearly" => T("iap_plan_pro_yearly"),
            "pro_lifetime" => T("iap_plan_pro_lifetime"),
            "club_yearly" => T("iap_plan_club"),
            _ => p.Plan,
        };
        if (!string.IsNullOrWhiteSpace(p.GroupName)) name += " (" + p.GroupName + ")";

        var source = p.Source switch
        {
            "web" => T("iap_source_web"),
            "google_play" => "Google Play",
            "app_store" => "App Store",
            "microsoft_store" => "Microsoft Store",
            "manual" => T("iap_source_manual"),
            "gift" => T("iap_source_gift"),
            _ => p.Source,
        };

        string state;
        // Inactive entitlements, or those refunded, expired or past due, show their status; an
        // active "canceled" one shows its end date instead. Any other status on an inactive
        // entitlement reads as expired.
        if (!p.Active || p.Status is "refunded" or "expired" or "past_due")
        {
            var status = p.Status switch
            {
                "past_due" => T("iap_status_past_due"),
                "refunded" => T("iap_status_refunded"),
                "canceled" => T("iap_status_canceled"),
                _ => T("iap_status_expired"),
            };
            state = status;
        }
        else if (p.ExpiresAt is not { } expires) state = T("iap_no_end_date");
        else
        {
            // Local short date in the current culture.
            var date = expires.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
            state = string.Format(T(p.WillRenew ? "iap_renews_on" : "iap_ends_on"), date);
        }

        return $"{name} · {source} · {state}";
    }

    /// <summary>Where a subscription is changed or cancelled.</summary>
    /// <returns>Only Pro bought in a phone store has a link; other sources have none.</returns>
    public static Uri? ManageUri(EntitlementDto p) =>
        p.Source is "google_play" or "app_store" && p.Kind == "pro"
            && Uri.TryCreate(p.ManageUrl, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// Any source other than the App Store is named Google Play.
    /// </summary>
    public static string StoreNameOf(EntitlementDto p) => p.Source == "app_store" ? "App Store" : "Google Play";
}
