using System.Globalization;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Dialogs;

namespace PrivaVio.MAUI.Services;

/// <summary>Koordinace nativních in-app nákupů. Backend drží ověření nákupů a pravdu o právu.</summary>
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

    /// <summary>Vyvolá se po každé změně shody uživatele: bannery a nabídky se tím synchronizují i při jiném zdroji.</summary>
    public event EventHandler? PurchasesChanged;

    public bool StoreSupported => _store.IsSupported;
    public string StoreName => _store.Store == "google_play" ? "Google Play" : string.Empty;

    private string T(string key) => _loc.T(key);

    /// <summary>Lokalizovaný text zakončený tečkou, pokud nemá vlastní koncovou interpunkci.</summary>
    private string Sentence(string key)
    {
        var s = T(key).Trim();
        return s.EndsWith('.') || s.EndsWith('!') || s.EndsWith('?') ? s : s + ".";
    }

    public async Task<bool> IsAvailableAsync()
    {
        if (!_store.IsSupported) return false;
        return (await OffersAsync()).Count > 0;
    }

    private async Task<StoreConfigDto?> ConfigAsync()
    {
        // Only an enabled config is cached for reuse; a disabled one is stored but fetched again
        // on the next call, so enabling the store on the backend takes effect without restarting
        // the app.
        if (_config is { Enabled: true })
        {
            return _config;
        }
        var config = await _api.GetAsync<StoreConfigDto>("billing/google-play/config");
        // A failed request returns null and keeps the last config, but the caller still receives
        // that null.
        if (config is not null) _config = config;
        return config;
    }

    /// <summary>Nabídky store se načtou podle konfigurace z backendu a drží se v paměti.</summary>
    public async Task<IReadOnlyList<StoreOffer>> OffersAsync()
    {
        // An empty offer list is never cached, so every later call asks the store again until at
        // least one offer loads.
        if (_offers is { Count: > 0 }) return _offers;
        if (!_store.IsSupported) return Array.Empty<StoreOffer>();
        var config = await ConfigAsync();
        if (config is not { Enabled: true } || config.Products.Count == 0) return Array.Empty<StoreOffer>();
        _offers = await _store.GetOffersAsync(config.Products);
        return _offers;
    }

    /// <summary>Nabídka vyvolaná z upozornění na omezení skupiny.</summary>
    public async Task ShowGroupUpgradeAsync(string groupId, string groupName, bool isManager)
    {
        var offers = await OffersAsync();
        if (offers.Count == 0)
        {
            await _dialogs.AlertAsync(T("limit_reached_title"),
                T(_store.IsSupported ? "iap_store_unavailable" : "iap_coming_soon"), DialogKind.Info);
            return;
        }

        var options = new List<DialogOption>();
        var pass = Offer(offers, "group_pass");
        if (pass is not null) options.Add(new DialogOption(pass.Plan, T("iap_plan_group_pass") + " · " + pass.Price, "\uE1A4", false, Sentence("iap_pass_f2") + " " + Sentence("iap_pass_once")));

        // PRO nabízíme jen správcům skupiny.
        if (isManager) AddProOptions(offers, options);

        var message = isManager ? T("settle_always_free") : T("iap_pro_only_managers") + " " + T("settle_always_free");
        var plan = await _dialogs.ChooseAsync(string.Format(T("iap_unlock_named_group"), groupName), options, message);
        // Only the group pass is tied to a group; PRO plans are bought with no group id.
        if (plan is not null) await BuyAsync(plan, plan == "group_pass" ? groupId : null);
    }

    /// <summary>Fallback pro dialog, který dosud předává jen identifikátor: název a roli stáhne detail skupiny.</summary>
    public async Task ShowGroupUpgradeAsync(string groupId)
    {
        var detail = await _api.GetAsync<GroupDetailDto>("groups/" + groupId);
        // A missing detail or any role other than Owner or Admin is treated as a non-manager, so
        // only the group pass is offered.
        var manager = detail?.CurrentUserRole is "Owner" or "Admin";
        await ShowGroupUpgradeAsync(groupId, detail?.Name ?? string.Empty, manager);
    }

    public async Task ShowProAsync()
    {
        var offers = await OffersAsync();
        if (offers.Count == 0)
        {
            await _dialogs.AlertAsync(T("iap_get_pro"), T(_store.IsSupported ? "iap_store_unavailable" : "iap_coming_soon"),
                DialogKind.Info);
            return;
        }

        var options = new List<DialogOption>();
        AddProOptions(offers, options);
        var plan = await _dialogs.ChooseAsync(T("iap_get_pro"), options, T("iap_pro_f1"));
        if (plan is not null) await BuyAsync(plan, null);
    }

    private void AddProOptions(IReadOnlyList<StoreOffer> offers, List<DialogOption> options)
    {
        var yearly = Offer(offers, "pro_yearly");
        if (yearly is not null) options.Add(new DialogOption(yearly.Plan, T("iap_plan_pro_yearly") + " · " + yearly.Price, "\uE417", false, Sentence("iap_pro_f1") + " " + Sentence("iap_yearly_save")));
        var monthly = Offer(offers, "pro_monthly");
        if (monthly is not null) options.Add(new DialogOption(monthly.Plan, T("iap_plan_pro_monthly") + " · " + monthly.Price, "\uE417", false, T("iap_pro_f1")));
    }

    private static StoreOffer? Offer(IReadOnlyList<StoreOffer> offers, string plan) => offers.FirstOrDefault(o => o.Plan == plan);

    /// <summary>Tok koupě: backend nákup připraví, store ho provede a backend ho ověří.</summary>
    public async Task<bool> BuyAsync(string plan, string? groupId)
    {
        var offer = Offer(await OffersAsync(), plan);
        if (offer is null)
        {
            await _dialogs.AlertAsync(T("iap_get_pro"), T("iap_store_unavailable"), DialogKind.Warning);
            return false;
        }

        var prepared = await _api.PostAsync<StorePrepareRequest, StorePrepareDto>("billing/google-play/prepare",
            new StorePrepareRequest(plan, Guid.TryParse(groupId, out var gid) ? gid : null));
        if (prepared is null)
        {
            await ShowPrepareErrorAsync();
            return false;
        }

        // The account and profile ids from the backend go with the purchase so the backend can
        // match the store token to this user when verifying.
        var result = await _store.PurchaseAsync(offer, prepared.AccountId, prepared.ProfileId);
        // Any status not listed here, such as success, falls through to verification below.
        switch (result.Status)
        {
            case StorePurchaseStatus.Canceled:
                return false;
            case StorePurchaseStatus.Unavailable:
                await _dialogs.AlertAsync(T("limit_reached_title"), T("iap_store_unavailable"), DialogKind.Warning);
                return false;
            case StorePurchaseStatus.Error:
                CrashLog.Write(new InvalidOperationException("Google Play purchase failed: " + result.Detail));
                await _dialogs.AlertAsync(T("iap_failed_title"), T("iap_failed"), DialogKind.Warning);
                return false;
        }

        // Pokud síť vypadne, nákup zůstane v knihovně store a obnova ho doplní.
        var verified = await SendAsync(result.Purchases);
        return await ReportAsync(verified, plan, silentWhenNothing: false);
    }

    private async Task ShowPrepareErrorAsync()
    {
        // Known backend error codes get a friendly plan message; anything else shows the raw API
        // error.
        var key = _api.LastErrorCode switch
        {
            "already_pro" => "iap_already_pro",
            "already_unlimited" => "iap_already_unlimited",
            "checkout_unavailable" => "iap_coming_soon",
            "group_archived" => "iap_group_archived",
            _ => null
        };
        if (key is not null)
        {
            await _dialogs.AlertAsync(T("iap_plan_title"), T(key), DialogKind.Info);
            return;
        }
        await _dialogs.ErrorAsync(_api.LastError);
    }

    private async Task<StorePurchaseResultDto?> SendAsync(IReadOnlyList<StorePurchase> purchases)
    {
        var request = new GooglePlayRestoreRequest(purchases.Select(p =>
            new GooglePlayPurchaseRequest(p.ProductId, p.PurchaseToken)).ToList());
        var result = await _api.PostAsync<GooglePlayRestoreRequest, StorePurchaseResultDto>("billing/google-play/restore", request);
        // 409 je logický výsledek: token patří jinému uživateli a verze backendu ještě neumí vrátit `other_account`.
        if (result is null && _api.LastStatusCode == 409)
            return new StorePurchaseResultDto("other_account", null, null, new BillingMeDto(false, null, new List<EntitlementDto>()));
        // Only a successful backend answer moves the sync timestamp; a failed send leaves it, so
        // SyncQuietlyAsync may retry once its own ten-minute window passes.
        if (result is not null) _lastSyncUtc = DateTime.UtcNow;
        return result;
    }

    private async Task<bool> ReportAsync(StorePurchaseResultDto? result, string? plan, bool silentWhenNothing)
    {
        if (result is null)
        {
            if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_failed_title"), T("iap_failed"), DialogKind.Warning);
            return false;
        }
        switch (result.Outcome)
        {
            case "granted":
            case "updated":
                // Listeners are notified before the dialog, so banners update even while the user
                // is still reading it.
                PurchasesChanged?.Invoke(this, EventArgs.Empty);
                if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_thanks_title"),
                    T((result.Plan ?? plan) == "group_pass" ? "iap_group_done" : "iap_pro_via_own"), DialogKind.Success);
                return true;
            case "duplicate":
                PurchasesChanged?.Invoke(this, EventArgs.Empty);
                if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_plan_title"), T("iap_restore_done"), DialogKind.Success);
                return true;
            case "pending":
                if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_thanks_title"), T("iap_pending"), DialogKind.Info);
                return false;
            case "other_account":
                // This warning is shown even when silentWhenNothing is set, because a token owned
                // by another user needs the user's attention.
                await _dialogs.AlertAsync(T("iap_plan_title"), T("iap_other_account"), DialogKind.Warning);
                return false;
            case "canceled":
                return false;
            default:
                if (!silentWhenNothing) await _dialogs.AlertAsync(T("iap_failed_title"), T("iap_failed"), DialogKind.Warning);
                return false;
        }
    }

    /// <summary>Ruční obnova nákupů z účtu store.</summary>
    public async Task RestoreAsync()
    {
        if (!_store.IsSupported) return;
        var owned = await _store.GetOwnedPurchasesAsync();
        // With nothing owned, listeners are still notified and the restore is reported as done, so
        // the UI refreshes against the backend state.
        if (owned.Count == 0)
        {
            PurchasesChanged?.Invoke(this, EventArgs.Empty);
            await _dialogs.AlertAsync(T("iap_restore"), T("iap_restore_done"), DialogKind.Success);
            return;
        }
        await ReportAsync(await SendAsync(owned), null, silentWhenNothing: false);
    }

    /// <summary>Odložené dokončení nákupů bez akce uživatele. Časový limit chrání před opakováním při každém otevření aplikace.</summary>
    public async Task SyncQuietlyAsync()
    {
        if (!_store.IsSupported || DateTime.UtcNow - _lastSyncUtc < TimeSpan.FromMinutes(10)) return;
        // The timestamp is set before the work starts, so a failure inside the try still blocks
        // another quiet sync for ten minutes.
        _lastSyncUtc = DateTime.UtcNow;
        try
        {
            // Pending purchases are skipped here because the backend would only answer "pending",
            // and this path shows nothing for that outcome.
            var owned = (await _store.GetOwnedPurchasesAsync()).Where(p => !p.Pending).ToList();
            if (owned.Count == 0) return;
            var result = await SendAsync(owned);
            // Only "granted" shows the thank-you dialog; "updated" refreshes listeners silently,
            // and every other outcome, including a null result, is ignored.
            if (result?.Outcome == "granted") await ReportAsync(result, null, silentWhenNothing: false);
            else if (result?.Outcome == "updated") PurchasesChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Tiché obnovení nesmí při selhání ověření shodit start aplikace. Nákup zůstane ve store knihovně.
            CrashLog.Write(ex);
        }
    }

    public Task<BillingMeDto?> GetMeAsync() => _api.GetAsync<BillingMeDto>("billing/me");

    // ---- formátování pro sekci Předplatné ----

    /// <summary>Popis práva: plán, zdroj a stav nebo termín platnosti.</summary>
    public string Describe(EntitlementDto rights)
    {
        var plan = rights.Plan switch
        {
            "group_pass" => T("iap_plan_group_pass"),
            "pro_monthly" => T("iap_plan_pro_monthly"),
            "pro_yearly" => T("iap_plan_pro_yearly"),
            "pro_lifetime" => T("iap_plan_pro_lifetime"),
            "club_yearly" => T("iap_plan_club"),
            _ => rights.Plan
        };
        var name = plan;
        if (!string.IsNullOrWhiteSpace(rights.GroupName)) name += " (" + rights.GroupName + ")";

        var source = rights.Source switch
        {
            "web" => T("iap_source_web"),
            "google_play" => "Google Play",
            "app_store" => "App Store",
            "microsoft_store" => "Microsoft Store",
            "manual" => T("iap_source_manual"),
            "gift" => T("iap_source_gift"),
            _ => rights.Source
        };

        // An inactive right, or one marked refunded, expired or past_due, shows its status; an
        // unrecognised status falls back to the expired text.
        var term = !rights.Active || rights.Status is "refunded" or "expired" or "past_due"
            ? T(rights.Status switch
            {
                "past_due" => "iap_status_past_due",
                "refunded" => "iap_status_refunded",
                "canceled" => "iap_status_canceled",
                _ => "iap_status_expired"
            })
            : rights.ExpiresAt is not { } until ? T("iap_no_end_date")
            : string.Format(T(rights.WillRenew ? "iap_renews_on" : "iap_ends_on"),
                until.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));

        return $"{name} · {source} · {term}";
    }

    /// <summary>Odkaz na správu předplatného Google Play jen pro PRO právo z Google Play.</summary>
    public static Uri? ManageUri(EntitlementDto rights) =>
        rights.Source == "google_play" && rights.Kind == "pro"
            && Uri.TryCreate(rights.ManageUrl, UriKind.Absolute, out var uri)
            ? uri : null;
}
