/*
 * Exercises the settings view model against the stubbed API, one settings area per test: profile,
 * avatar, payment details, preferences, password, data export, account deletion, plans and
 * purchases, feedback, and links. Most tests resolve the view model from the container and run its
 * commands directly without opening the page. Each test arms the server answer first and asserts
 * on the recorded request and the resulting properties. Confirmation dialogs are answered with
 * Press while the command task is still pending. The purchase and feedback tests build the view
 * model with ActivatorUtilities so that a local store or an offline API service can be passed in.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Services;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Views;
using PrivaVio.Stubs;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public static partial class Fixtures
{
    /// <summary>
    /// The stored, unformatted IBAN. The view model shows it split into groups of four.
    /// </summary>
    public const string Iban = "NL91ABNA0417164300";
}

public class SettingsTests
{
    /// <summary>
    /// Resolved straight from the container, so the tests drive commands without navigating to the
    /// page.
    /// </summary>
    static SettingsViewModel Vm() => Get<SettingsViewModel>();

    /// <summary>A store of the test's own: offers what the server configures and pays at once.</summary>
    sealed class PayingStore : IStoreBilling
    {
        public string? Store => "google_play";
        public bool IsSupported => true;
        public string ApiPath => "google-play";
        public Task<IReadOnlyList<StoreOffer>> GetOffersAsync(IEnumerable<StoreProductDto> products) =>
            Task.FromResult<IReadOnlyList<StoreOffer>>([.. products.Select(p => new StoreOffer(p.Plan, p.ProductId, p.BasePlanId, p.ProductType, "€ 29.99", "offer"))]);
        public Task<StorePurchaseResult> PurchaseAsync(StoreOffer offer, string accountId, string profileId) =>
            Task.FromResult(new StorePurchaseResult(StorePurchaseStatus.Success, [new StorePurchase(offer.ProductId, "token-" + accountId, false)]));
        /// <summary>
        /// No purchases are owned, so restore has nothing to return either.
        /// </summary>
        public Task<IReadOnlyList<StorePurchase>> GetOwnedPurchasesAsync() => Task.FromResult<IReadOnlyList<StorePurchase>>([]);
        public Task<IReadOnlyList<StorePurchase>> RestoreAsync() => GetOwnedPurchasesAsync();
        public Task FinishAsync(IReadOnlyList<string> transactionIds) => Task.CompletedTask;
    }

    [Fact]
    public async Task Settings_page_loads_profile_plan_and_prompt_state_without_the_update_host()
    {
        await Begin();
        Api.On("GET", "account/me", Fixtures.Profile() with { Iban = Fixtures.Iban, PaymentLink = "https://pay.example/ann" });
        Api.On("GET", "billing/me", new BillingMeDto(false, null, []));
        Api.On("GET", "feedback/prompt-state", new FeedbackPromptStateDto(false, false, true));
        // Times the whole load so the test can show that the update check does not hold up the
        // page.
        var clock = Stopwatch.StartNew();
        await Get<AppNavigator>().PushSettingsAsync();
        await Until(() => Current is SettingsPage, "the settings page");
        var vm = (SettingsViewModel)Current.BindingContext;
        // LoadCommand runs when the page appears, so the test waits for its task rather than
        // calling it again.
        await Until(() => vm.LoadCommand.ExecutionTask?.IsCompleted == true, "the settings loaded");
        // No update host is reachable, and the load must still complete within four seconds.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(4), "an unreachable update feed must not hold the page");
        // The prompt-state request carries the running app version as a query value.
        Assert.Contains("appVersion=", (await Api.Sent("GET", "feedback/prompt-state")).Query);
        // The stored IBAN NL91ABNA0417164300 is shown as NL91 ABNA 0417 1643 00.
        Assert.Equal(("Ann", "ann@example.com", "NL91 ABNA 0417 1643 00", "https://pay.example/ann"), (vm.DisplayName, vm.Email, vm.Iban, vm.PaymentLink));
        // An account without Pro shows the free plan with its member and expense limits.
        Assert.Equal(("Free", "Up to 10 members and 50 expenses per group."), (vm.PlanName, vm.PlanDetail));
        Assert.False(vm.AskSatisfaction);
        Assert.False(vm.UpdateAvailable);
        Assert.Equal("", vm.UpdateBanner);
        Assert.StartsWith("Version ", vm.CurrentVersionLabel);
        // A manual update check with no newer version only sets a status message and opens no
        // dialog.
        await vm.CheckUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("You're using the latest version.", vm.StatusMessage);
        Assert.Null(Dialog);
    }

    [Fact]
    public async Task Display_name_is_saved_trimmed_and_an_empty_one_is_refused()
    {
        await Begin();
        var vm = Vm();
        // A name made only of spaces counts as empty. It is refused on the form, and no profile
        // request is sent.
        vm.DisplayName = "  ";
        await vm.SaveProfileCommand.ExecuteAsync(null);
        Assert.Equal("This field is required.", vm.DisplayNameError);
        Assert.DoesNotContain(Api.Requests, r => r.Path == "account/profile");
        Api.On("PUT", "account/profile", Fixtures.Profile("Ann B"));
        vm.DisplayName = " Ann B ";
        await vm.SaveProfileCommand.ExecuteAsync(null);
        // The padded name is trimmed before it is sent.
        Assert.Equal("Ann B", (await Api.Sent("PUT", "account/profile")).Json.GetProperty("displayName").GetString());
        Assert.Equal("Your profile has been saved.", vm.StatusMessage);
        // The signed-in user held by the auth service takes its name from the server's response.
        Assert.Equal("Ann B", Get<IAuthService>().CurrentUser!.DisplayName);
    }

    [Fact]
    public async Task Avatar_is_uploaded_from_the_picker_and_removed()
    {
        await Begin();
        var vm = Vm();
        var photo = Path.Combine(FileSystem.CacheDirectory, "i11-photo.png");
        // A small file in the cache directory, which the stub picker returns as the chosen photo.
        File.WriteAllBytes(photo, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4]);
        PlatformStubs.MediaPicker.NextPhoto = photo;
        Api.On("POST", "account/avatar", Fixtures.Profile() with { AvatarUrl = "/api/avatars/ann.png" });
        await vm.ChangeAvatarCommand.ExecuteAsync(null);
        // The upload is multipart, with the photo in a part named file.
        Assert.Matches("name=\"?file\"?;", (await Api.Sent("POST", "account/avatar")).Body);
        Assert.Equal((true, "Your photo has been saved."), (vm.HasAvatar, vm.StatusMessage));
        Api.On("DELETE", "account/avatar", new { });
        var run = vm.RemoveAvatarCommand.ExecuteAsync(null);
        // Removing the photo asks for confirmation first, and this button gives it.
        await Press("Remove photo");
        await run;
        await Api.Sent("DELETE", "account/avatar");
        Assert.Equal((false, "Your photo has been removed."), (vm.HasAvatar, vm.StatusMessage));
        // After removal, the cached user no longer has an avatar URL.
        Assert.Null(Get<IAuthService>().CurrentUser!.AvatarUrl);
    }

    [Fact]
    public async Task Payment_details_and_link_are_saved_and_removed_but_an_invalid_iban_is_refused()
    {
        await Begin();
        var vm = Vm();
        vm.DisplayName = "Ann";
        // This differs from the valid fixture only in its last digit. It is rejected with an
        // error, and neither payment endpoint is called.
        vm.Iban = "NL91 ABNA 0417 1643 01";
        await vm.SavePaymentDetailsCommand.ExecuteAsync(null);
        Assert.Equal("This IBAN is not valid.", vm.IbanError);
        Assert.DoesNotContain(Api.Requests, r => r.Path.StartsWith("account/payment"));

        var saved = Fixtures.Profile() with { Iban = Fixtures.Iban, IbanHolderName = "Ann", PaymentLink = "https://pay.example/ann" };
        Api.On("PUT", "account/payment-details", saved);
        Api.On("PUT", "account/payment-link", saved);
        (vm.Iban, vm.PaymentLink) = (Fixtures.Iban, " https://pay.example/ann ");
        await vm.SavePaymentDetailsCommand.ExecuteAsync(null);
        var details = (await Api.Sent("PUT", "account/payment-details")).Json;
        // The holder name comes from the display name set at the start of the test, because the
        // form has no holder field here.
        Assert.Equal((Fixtures.Iban, "Ann"), (details.GetProperty("iban").GetString(), details.GetProperty("ibanHolderName").GetString()));
        Assert.Equal("https://pay.example/ann", (await Api.Sent("PUT", "account/payment-link")).Json.GetProperty("paymentLink").GetString());
        // The saved IBAN is shown grouped again, and HasIban turns true.
        Assert.Equal(("NL91 ABNA 0417 1643 00", true, "Your payment details have been saved."), (vm.Iban, vm.HasIban, vm.StatusMessage));

        // Cleared so that the checks below can only match the requests made by the removal.
        Api.Requests.Clear();
        Api.On("PUT", "account/payment-details", Fixtures.Profile());
        Api.On("PUT", "account/payment-link", Fixtures.Profile());
        var run = vm.RemovePaymentDetailsCommand.ExecuteAsync(null);
        await Press("Remove payment details");
        await run;
        // Removal sends explicit JSON nulls to both endpoints rather than leaving the fields out.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, (await Api.Sent("PUT", "account/payment-details")).Json.GetProperty("iban").ValueKind);
        Assert.Equal(System.Text.Json.JsonValueKind.Null, (await Api.Sent("PUT", "account/payment-link")).Json.GetProperty("paymentLink").ValueKind);
        Assert.Equal(("", "", false, "Your payment details have been removed."), (vm.Iban, vm.PaymentLink, vm.HasIban, vm.StatusMessage));
    }

    [Fact]
    public async Task Language_and_currency_are_saved_and_texts_and_money_follow()
    {
        await Begin();
        var vm = Vm();
        var loc = Get<ILocalizationService>();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        vm.SelectedLanguage = vm.Languages.First(l => l.Code == "nl");
        vm.SelectedCurrency = vm.Currencies.First(c => c.Code == "USD");
        Api.On("PUT", "account/preferences", Fixtures.Profile() with { PreferredLanguage = "nl", PreferredCurrency = "USD" });
        // The language and currency are only applied once this command saves them.
        await vm.SavePreferencesCommand.ExecuteAsync(null);
        var sent = (await Api.Sent("PUT", "account/preferences")).Json;
        Assert.Equal(("nl", "USD"), (sent.GetProperty("preferredLanguage").GetString(), sent.GetProperty("preferredCurrency").GetString()));
        // The localization service switches to the saved values, so every text and amount follows.
        Assert.Equal(("nl", "USD"), (loc.CurrentLanguage, loc.CurrentCurrency));
        // Dutch formatting with dollars: 1234.5 becomes $, a non-breaking space, and 1.234,50.
        Assert.Equal("$\u00A01.234,50", loc.FormatMoney(1234.5m));
        Assert.Contains("L", changed);
        Assert.Equal(loc.T("preferences_saved"), vm.StatusMessage);
    }

    [Fact]
    public async Task Password_is_changed_with_the_current_one()
    {
        await Begin();
        var vm = Vm();
        (vm.CurrentPassword, vm.NewPassword, vm.ConfirmNewPassword) = ("secret", "new-secret", "new-secret");
        Api.On("PUT", "account/password", new { });
        await vm.ChangePasswordCommand.ExecuteAsync(null);
        var sent = (await Api.Sent("PUT", "account/password")).Json;
        Assert.Equal(("secret", "new-secret"), (sent.GetProperty("currentPassword").GetString(), sent.GetProperty("newPassword").GetString()));
        // After a successful change, the password fields are emptied and only the status message
        // remains.
        Assert.Equal(("Your password has been changed.", "", ""), (vm.StatusMessage, vm.CurrentPassword, vm.NewPassword));
    }

    [Fact]
    public async Task Data_export_is_saved_to_downloads()
    {
        await Begin();
        var home = Environment.GetEnvironmentVariable("HOME");
        var temp = Directory.CreateTempSubdirectory("i11-home").FullName;
        Directory.CreateDirectory(Path.Combine(temp, "Downloads"));
        // The export is written under HOME's Downloads folder, so HOME is pointed at a temporary
        // folder that already has one.
        Environment.SetEnvironmentVariable("HOME", temp);
        try
        {
            Api.On("GET", "account/export-data", "{\"email\":\"ann@example.com\"}");
            var vm = Vm();
            await vm.ExportDataCommand.ExecuteAsync(null);
            await Api.Sent("GET", "account/export-data");
            // The file name carries the local date, so it is rebuilt here the same way.
            var file = Path.Combine(temp, "Downloads", $"privavio-data-{DateTime.Now:yyyy-MM-dd}.json");
            Assert.Equal("Data saved to " + file, vm.StatusMessage);
            Assert.Equal("{\"email\":\"ann@example.com\"}", File.ReadAllText(file));
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [Fact]
    public async Task Account_is_deleted_after_a_wrong_password_is_shown()
    {
        await Begin();
        // The first attempt is refused with the wrong_password code, which the dialog shows on its
        // password field.
        Api.On("POST", "account/delete", new { message = "Wrong", code = "wrong_password" }, 400);
        var run = Vm().DeleteAccountCommand.ExecuteAsync(null);
        await Until(() => Dialog is not null, "the delete dialog");
        var field = Descendants(Dialog!).OfType<InputField>().Single();
        field.Text = "guess";
        await Press("Delete my account");
        // The dialog stays open after the refusal, so the same field can be corrected and
        // submitted again.
        await Until(() => field.ErrorText == "Wrong password.", "the wrong password shown");
        Assert.Equal("guess", (await Api.Sent("POST", "account/delete")).Json.GetProperty("password").GetString());
        // The second attempt is accepted. After the final OK, the app signs out and returns to
        // login.
        Api.On("POST", "account/delete", new { });
        field.Text = "secret";
        await Press("Delete my account");
        await Press("OK");
        await run;
        Assert.Equal("secret", (await Api.Sent("POST", "account/delete")).Json.GetProperty("password").GetString());
        Assert.IsType<LoginPage>(Current);
        Assert.False(Get<IAuthService>().IsAuthenticated);
    }

    [Fact]
    public async Task Plan_shows_billing_and_without_a_store_buying_ends_in_the_unavailable_message()
    {
        await Begin();
        var renews = new DateTime(2027, 5, 9, 12, 0, 0, DateTimeKind.Utc);
        // An active, auto-renewing subscription bought through the store, which the plan section
        // must describe.
        Api.On("GET", "billing/me", new BillingMeDto(true, "own", [new(Guid.NewGuid(), "pro", "pro_monthly", null, null, "google_play",
            "active", true, renews, true, false, "https://play.google.com/store/account/subscriptions", DateTime.UtcNow)]));
        var vm = Vm();
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal(("PrivaVio Pro", "You have Pro. Thank you!"), (vm.PlanName, vm.PlanDetail));
        // The single purchase line shows the renewal date converted to local time and formatted as
        // a short date.
        Assert.Equal("Pro monthly · Google Play · renews on " + renews.ToLocalTime().ToString("d"), Assert.Single(vm.PurchaseLines));
        // A store subscription can be managed in the store, and buying or restoring is not
        // offered.
        Assert.Equal((true, "Manage in Google Play", false, false), (vm.CanManageInStore, vm.ManageInStoreText, vm.CanBuyPro, vm.CanRestorePurchases));
        // The command still runs. With no supported store, it only shows a message.
        var run = vm.BuyProCommand.ExecuteAsync(null);
        await Until(() => Dialog is not null, "the plan message");
        Assert.Contains(Descendants(Dialog!).OfType<Label>(), l => l.Text == "Upgrades will be available here soon.");
        await Press("OK");
        await run;
        // No billing endpoint other than billing/me is called, so nothing was prepared or
        // verified.
        Assert.DoesNotContain(Api.Requests, r => r.Path.StartsWith("billing/") && r.Path != "billing/me");
    }

    [Fact]
    public async Task Pro_bought_through_a_store_is_verified_by_the_server_and_the_plan_reloads()
    {
        await Begin();
        // The paying store is passed into InAppPurchases, and that instance into the view model,
        // replacing the registered ones.
        var purchases = ActivatorUtilities.CreateInstance<InAppPurchases>(Maui.Services, new PayingStore());
        var vm = ActivatorUtilities.CreateInstance<SettingsViewModel>(Maui.Services, purchases);
        Api.On("GET", "billing/me", new BillingMeDto(false, null, []));
        // The server configures one yearly product for the store, which makes CanBuyPro true after
        // the load.
        Api.On("GET", "billing/google-play/config", new StoreConfigDto("google_play", true, [new("pro_yearly", "pro.yearly", "yearly", "subs")]));
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.True(vm.CanBuyPro);
        Api.On("POST", "billing/google-play/prepare", new StorePrepareDto("pro_yearly", "pro.yearly", "yearly", "subs", "acc1", "prof1"));
        Api.On("POST", "billing/google-play/restore", new StorePurchaseResultDto("granted", "pro_yearly", null, new(true, "own", [])));
        var run = vm.BuyProCommand.ExecuteAsync(null);
        // The offer dialog lists each product with the store's price, here € 29.99.
        await Until(() => Dialog is { } d && Descendants(d).OfType<Label>().Any(l => l.Text == "Pro yearly · € 29.99"), "the Pro offer");
        // Armed before the purchase completes, so the reload that follows verification sees Pro.
        Api.On("GET", "billing/me", new BillingMeDto(true, "own", []));
        // Closing the dialog with the plan code stands for the user picking that offer.
        await Dialog!.CloseAsync("pro_yearly");
        await Press("OK");
        await run;
        Assert.Equal("pro_yearly", (await Api.Sent("POST", "billing/google-play/prepare")).Json.GetProperty("plan").GetString());
        var bought = (await Api.Sent("POST", "billing/google-play/restore")).Json.GetProperty("purchases")[0];
        // The verified purchase carries the store product id and the token built from the prepared
        // account id acc1.
        Assert.Equal(("pro.yearly", "token-acc1"), (bought.GetProperty("productId").GetString(), bought.GetProperty("purchaseToken").GetString()));
        // The plan label updates only after the post-purchase reload, so the test waits for it.
        await Until(() => vm.PlanName == "PrivaVio Pro", "the plan reloaded");
    }

    [Fact]
    public async Task Feedback_is_queued_when_the_server_cannot_be_reached_and_sent_later()
    {
        // Signed out: the dashboard would send the queue on its own while the test fills it.
        await Begin(signedIn: false);
        // The base URL is read when the service is created. This instance points at an unserved
        // loopback port, and the setting is put back at once so every other service still uses the
        // stub.
        Preferences.Default.Set("api_base_url", "http://127.0.0.1:9/api/");
        var offline = new ApiService();
        Preferences.Default.Set("api_base_url", Api.BaseUrl);
        // Only the feedback form uses the offline service, so sending fails and the message is
        // queued.
        var form = ActivatorUtilities.CreateInstance<FeedbackDialogs>(Maui.Services, new FeedbackPrompts(offline, Get<IReviewService>()));
        var run = ActivatorUtilities.CreateInstance<SettingsViewModel>(Maui.Services, form).SendFeedbackCommand.ExecuteAsync(null);
        await Until(() => Dialog is not null, "the feedback form");
        Descendants(Dialog!).OfType<Editor>().Single().Text = "Dark mode please";
        await Press("Send");
        // The form reports that the feedback was saved for later rather than sent.
        await Until(() => Dialog is { } d && Descendants(d).OfType<Label>().Any(l => l.Text == "Feedback saved"), "the queued message");
        await Press("OK");
        await run;
        // The queue lives in preferences as text that contains the message.
        Assert.Contains("Dark mode please", Preferences.Default.Get("feedback_queue", ""));

        Api.On("POST", "feedback", new { id = Guid.NewGuid() });
        // The app's own prompts service, using the reachable API, sends the queued entry.
        await Get<IFeedbackPrompts>().FlushQueueAsync();
        var sent = (await Api.Sent("POST", "feedback")).Json;
        // The queued entry goes out with topic idea and platform windows.
        Assert.Equal(("idea", "Dark mode please", "windows"), (sent.GetProperty("topic").GetString(), sent.GetProperty("message").GetString(), sent.GetProperty("platform").GetString()));
        // A successful send empties the queue.
        Assert.Equal("", Preferences.Default.Get("feedback_queue", ""));
    }

    [Fact]
    public async Task Satisfaction_toggle_share_and_legal_links()
    {
        await Begin();
        var vm = Vm();
        Api.On("POST", "feedback/prompt-state", new { });
        vm.AskSatisfaction = false;
        // Turning the toggle off posts the disable_satisfaction event right away, without any save
        // command.
        Assert.Equal("disable_satisfaction", (await Api.Sent("POST", "feedback/prompt-state")).Json.GetProperty("event").GetString());
        await vm.ShareAppCommand.ExecuteAsync(null);
        Assert.Contains(Get<ILocalizationService>().T("feedback_share_text"), PlatformStubs.Share.Shared);
        await vm.OpenTermsCommand.ExecuteAsync(null);
        await vm.OpenPrivacyPolicyCommand.ExecuteAsync(null);
        // With English as the language, the terms and privacy pages are the English ones, opened
        // in that order.
        Assert.Equal(["https://sharedcosts.example/terms-en.html", "https://sharedcosts.example/privacy-en.html"], PlatformStubs.Launcher.Opened.TakeLast(2));
        // Sharing and opening links set no status message.
        Assert.False(vm.HasStatus);
    }
}
