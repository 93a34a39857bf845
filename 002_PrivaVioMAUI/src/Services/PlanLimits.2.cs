using PrivaVio.MAUI.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using WebUrl = System.Uri;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// The plan caps the server enforces. Shared by the screens that surface them so the caps read and
/// behave the same everywhere - including the upgrade offer.
/// </summary>
public static class PlanLimits
{
    public const string ExpensesCode = "limit_expenses";
    public const string MembersCode = "limit_members";
    public const string RecurringCode = "limit_recurring";
    public const string AllowancesCode = "limit_allowances";

    public static bool IsLimitCode(string? code) =>
        code is ExpensesCode or MembersCode or RecurringCode or AllowancesCode;

    /// <summary>
    /// Whether this install may link to the web purchase page: Windows, and Android installs that
    /// did not come from Google Play.
    /// </summary>
    public static bool CanLinkToWebPurchase =>
        DeviceInfo.Platform == DevicePlatform.WinUI ||
        (DeviceInfo.Platform == DevicePlatform.Android && !StoreLinks.InstalledFromGooglePlay);

    /// <summary>Whether in-app purchases are registered and supported on this device.</summary>
    public static bool CanBuyInApp =>
        Purchases?.StoreSupported == true;

    /// <summary>Whether any way to upgrade is offered at all.</summary>
    public static bool CanMentionUpgrade => CanLinkToWebPurchase || CanBuyInApp;

    // Resolved from the app's service provider; null when it is not registered.
    private static InAppPurchases? Purchases =>
        IPlatformApplication.Current?.Services.GetService<InAppPurchases>();

    /// <summary>The group's plan page on the website.</summary>
    public static WebUrl GroupPlanUrl(string groupId) =>
        new("https://app.example/app/#/g/" + WebUrl.EscapeDataString(groupId) + "/settings");

    /// <summary>Announcement text for a limit code.</summary>
    public static string LimitText(ILocalizationService loc, string code)
    {
        // The counts 10 and 50 go into the text only; the server enforces the actual caps.
        var text = code switch
        {
            MembersCode => string.Format(loc.T("limit_members_reached"), 10),
            RecurringCode => loc.T(CanMentionUpgrade ? "err_limit_recurring" : "limit_recurring_plain"),
            AllowancesCode => loc.T(CanMentionUpgrade ? "err_limit_allowances" : "limit_allowances_plain"),
            _ => string.Format(loc.T("limit_expenses_reached"), 50),
        };
        return text;
    }

    /// <summary>The free-tier usage counter, with or without the upgrade mention.</summary>
    public static string FreeUsageText(ILocalizationService loc, int used, int max) =>
        string.Format(loc.T(CanMentionUpgrade ? "rec_free_usage" : "rec_free_usage_plain"), used, max);

    /// <summary>
    /// One announcement for any of the four caps, offering the in-app upgrade (PRO for the
    /// recurring and allowance caps, the group upgrade otherwise) or the group's plan page on the
    /// website when one of them is available.
    /// </summary>
    public static async Task ShowLimitAsync(IDialogService dialogs, ILocalizationService loc,
        string code, string? groupId)
    {
        // The free settling note is added only to the per-group caps, not to the PRO-only
        // recurring and allowance caps.
        var message = code is RecurringCode or AllowancesCode
            ? LimitText(loc, code)
            : LimitText(loc, code) + " " + loc.T("settle_always_free");

        // In-app purchase wins over the web link; both need a group id, and without one only the
        // plain alert shows.
        if (CanBuyInApp && Purchases is { } purchases && !string.IsNullOrWhiteSpace(groupId))
        {
            // Recurring and allowance caps unlock with PRO; expense and member caps unlock per
            // group.
            var proOnly = code is RecurringCode or AllowancesCode;
            if (await dialogs.ConfirmAsync(loc.T("limit_reached_title"), message,
                loc.T(proOnly ? "iap_get_pro" : "iap_unlock_group")))
            {
                if (proOnly) await purchases.ShowProAsync();
                else await purchases.ShowGroupUpgradeAsync(groupId);
            }
            return;
        }

        if (CanLinkToWebPurchase && !string.IsNullOrWhiteSpace(groupId))
        {
            if (await dialogs.ConfirmAsync(loc.T("limit_reached_title"), message, loc.T("unlock_on_web")))
                await OpenGroupPlanAsync(groupId);
            return;
        }

        await dialogs.AlertAsync(loc.T("limit_reached_title"), message, DialogKind.Info);
    }

    public static async Task OpenGroupPlanAsync(string groupId)
    {
        // Checked again here because this method is public and can be called from screens that
        // skip ShowLimitAsync.
        if (!CanLinkToWebPurchase) return;
        try
        {
            await Launcher.Default.OpenAsync(GroupPlanUrl(groupId));
        }
        catch (Exception ex) { CrashLog.Write(ex); }
    }
}
