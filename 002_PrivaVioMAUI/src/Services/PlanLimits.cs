/*
 * Maps server limit codes to localized messages and chooses how an upgrade can be offered on this
 * device. ShowLimitAsync tries an in-app purchase first, then a web purchase link, then a plain
 * alert. The texts leave out upgrade wording when neither purchase route exists.
 */
using PrivaVio.MAUI.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;

namespace PrivaVio.MAUI.Services;

public static class PlanLimits
{
    public const string ExpensesCode = "limit_expenses";
    public const string MembersCode = "limit_members";
    public const string RecurringCode = "limit_recurring";
    public const string AllowancesCode = "limit_allowances";

    /// <summary>The longest category name, also the input field's cap.</summary>
    public const int MaxCategoryNameLength = 60;

    public static bool IsLimitCode(string? code) => code is
        ExpensesCode or MembersCode or RecurringCode or AllowancesCode;

    /// <summary>
    /// A web purchase is linked on Windows, and on Android only when the app was not installed from
    /// Google Play.
    /// </summary>
    public static bool CanLinkToWebPurchase =>
        DeviceInfo.Platform == DevicePlatform.WinUI
        || (DeviceInfo.Platform == DevicePlatform.Android && !StoreLinks.InstalledFromGooglePlay);

    public static bool CanBuyInApp => Purchases?.StoreSupported ?? false;

    public static bool CanMentionUpgrade => CanLinkToWebPurchase || CanBuyInApp;

    /// <summary>
    /// Null when there is no current platform application or no registered InAppPurchases service,
    /// which makes CanBuyInApp false.
    /// </summary>
    private static InAppPurchases? Purchases =>
        IPlatformApplication.Current?.Services.GetService<InAppPurchases>();

    public static Uri GroupPlanUrl(string groupId) =>
        new("https://planner.example/app/#/g/" + Uri.EscapeDataString(groupId) + "/settings");

    /// <summary>
    /// Any code other than the members, recurring and allowances codes, unknown ones included, gets
    /// the expenses text.
    /// </summary>
    public static string LimitText(ILocalizationService loc, string code) => code switch
    {
        MembersCode => string.Format(loc.T("limit_members_reached"), 10),
        RecurringCode => loc.T(CanMentionUpgrade ? "err_limit_recurring" : "limit_recurring_plain"),
        AllowancesCode => loc.T(CanMentionUpgrade ? "err_limit_allowances" : "limit_allowances_plain"),
        _ => string.Format(loc.T("limit_expenses_reached"), 50),
    };

    public static string FreeUsageText(ILocalizationService loc, int used, int max) =>
        string.Format(loc.T(CanMentionUpgrade ? "rec_free_usage" : "rec_free_usage_plain"), used, max);

    public static async Task ShowLimitAsync(IDialogService dialogs, ILocalizationService loc, string code, string groupId)
    {
        // The recurring and allowances codes get no settle_always_free suffix and lead to the Pro
        // purchase instead of a group upgrade.
        var proOnly = code is RecurringCode or AllowancesCode;
        var message = proOnly
            ? LimitText(loc, code)
            : LimitText(loc, code) + " " + loc.T("settle_always_free");

        var purchases = CanBuyInApp ? Purchases : null;
        // A blank groupId skips both purchase routes and ends in the plain alert. Example: the
        // members limit on an Android build not installed from Google Play, with no store support,
        // skips this branch and offers the web link.
        if (purchases is not null && !string.IsNullOrWhiteSpace(groupId))
        {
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
        // Returns silently where web purchase is not allowed; launcher errors are logged, not
        // thrown.
        if (!CanLinkToWebPurchase) return;
        try
        {
            await Launcher.Default.OpenAsync(GroupPlanUrl(groupId));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }
}
