/*
 * Exercises the group detail page and its view model against FakeApi on the Ski trip fixture:
 * loading, the cached copy shown offline, expense filters, the manage menu by role and state,
 * group editing, the photo, categories, invites, participants with and without the app, members,
 * and archiving, new seasons, leaving and deleting. Open primes the group and one settlement
 * suggestion, pushes the page through AppNavigator and waits for the load. Actions start as
 * commands; their menus and dialogs are answered with Pick, Close and Press, and Done waits for
 * the command while naming any dialog left open. Because primed answers persist, a test expecting
 * a reload reprimes GET groups/{SkiId} with the changed detail before acting.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Views;
using PrivaVio.Stubs;
using static PrivaVio.MAUI.Tests.Fixtures;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public static partial class Fixtures
{
    public static readonly Guid SkiId = Guid.Parse("00000000-0000-0000-0000-0000000007a1"),
        SkiCleo = Guid.Parse("00000000-0000-0000-0000-0000000007c3"), SkiDan = Guid.Parse("00000000-0000-0000-0000-0000000007d4");

    public static GroupMemberDto SkiMember(Guid id, string name, string role = "Member", bool managed = false, bool claim = false) =>
        new(id, name, name.ToLowerInvariant() + "@example.com", role, IsManaged: managed, CanManage: managed, ClaimPending: claim,
            ContactEmail: managed ? "cleo@example.com" : null);

    /// <summary>
    /// Each call makes a new id, and any payer other than Ann is shown under the name Bob.
    /// </summary>
    public static ExpenseSummaryDto SkiExpense(string what, decimal amount, Guid payer, string? category = null, bool pending = false) =>
        new(Guid.NewGuid(), what, amount, "USD", payer == Ann ? "Ann" : "Bob", payer, payer, DateTime.Today, category, IsAmountPending: pending);

    /// <summary>
    /// The two expenses total 80, matching TotalSpent, and the balances 40, -30 and -10 add up to
    /// zero. Dan is archived only, and the pending Taxi matches PendingAmountCount 1.
    /// </summary>
    public static GroupDetailDto SkiDetail(string name = "Ski trip", string role = "Owner", bool archived = false, string code = "SKI123",
        string? image = null, bool claim = false) => new(SkiId, name, "Snow week", "USD", DateTime.UtcNow, archived, code, role,
        [SkiMember(Ann, "Ann", "Owner"), SkiMember(Bob, "Bob"), SkiMember(SkiCleo, "Cleo", managed: true, claim: claim)],
        [SkiExpense("Dinner", 60, Ann, "Meals"), SkiExpense("Taxi", 20, Bob, pending: true)],
        [new(Ann, "Ann", 40), new(Bob, "Bob", -30), new(SkiCleo, "Cleo", -10)],
        ImageUrl: image, ArchivedParticipants: [SkiMember(SkiDan, "Dan", managed: true)], Budget: 500, TotalSpent: 80, ExpenseCount: 5,
        Activities: [new(Guid.NewGuid(), "Day 1", null, null, Ann, [Ann, Bob], 1, 60)],
        Limits: new(false, null, null, null, 3, 5, 2, 20, false), PendingAmountCount: 1);
}

public class GroupPageTests
{
    static string L(string key) => Get<ILocalizationService>().T(key);
    static Task Form() => Until(() => Dialog is { } d && Descendants(d).OfType<InputField>().Any(), "a form");
    static InputField Field(int index = 0) => Descendants(Dialog!).OfType<InputField>().ElementAt(index);
    /// <summary>
    /// Unlike a Labels-only search, the text of an Entry counts too, so values shown in entries can
    /// be waited for.
    /// </summary>
    static bool Shows(string text) => Dialog is { } d && Descendants(d).Select(e => (e as Label)?.Text ?? (e as Entry)?.Text).Any(t => t?.Contains(text) == true);
    /// <summary>
    /// Bordered elements with a gesture recognizer are the tappable option rows; their semantic
    /// descriptions are returned in tree order, so a menu's order can be compared as a whole.
    /// </summary>
    static List<string?> Options() => Descendants(Dialog!).OfType<Border>().Where(b => b.GestureRecognizers.Count > 0)
        .Select(SemanticProperties.GetDescription).ToList();

    /// <summary>Taps the option row with this label, as a user would, and waits for the chooser to close.</summary>
    static async Task Pick(string label)
    {
        await Choose(label);
        var dialog = Dialog;
        // Comparing with the dialog that was open when the option was tapped catches both a closed
        // dialog and one replaced by the next.
        await Until(() => Dialog != dialog, "the chooser to close");
    }

    /// <summary>Presses a dialog button that closes its dialog, waiting until it has.</summary>
    static async Task Close(string text) { var d = Dialog; await Press(text); await Until(() => Dialog != d, "the dialog to close"); }

    /// <summary>Waits for a running command to end; a dialog left open (e.g. an error) is named.</summary>
    static async Task Done(Task run)
    {
        // A timeout is rethrown with the texts of the open dialog's labels, so a stray error or
        // confirmation shows up in the failure.
        try { await Until(() => run.IsCompleted, "the action to end"); }
        catch (TimeoutException) { throw new TimeoutException("Still open: " + string.Join(" | ", Descendants(Dialog!).OfType<Label>().Select(l => l.Text))); }
        // Awaiting the finished task still throws any exception the command ended with.
        await run;
    }

    /// <summary>Opens the group on its page as the app's navigator does and waits for it to load.</summary>
    static async Task<GroupDetailViewModel> Open(GroupDetailDto? detail = null)
    {
        Api.On("GET", $"groups/{SkiId}", detail ?? SkiDetail());
        // Bob owes Ann 30, the answer the page loads alongside the group.
        Api.On("GET", $"settlements/group/{SkiId}/suggestions", new[] { new SettlementSuggestionDto(Bob, "Bob", Ann, "Ann", 30) });
        await Get<AppNavigator>().PushGroupDetailAsync(SkiId);
        await Until(() => Current is GroupDetailPage, "the group page");
        var vm = (GroupDetailViewModel)Current.BindingContext;
        await Until(() => vm.IsLoaded && !vm.IsBusy && vm.GroupDetail is not null, "the group");
        return vm;
    }

    /// <summary>Starts a menu (a command), picks its option with this label and returns the running command.</summary>
    static async Task<Task> Menu(Task run, string label) { await Pick(label); return run; }

    [Fact]
    public async Task Open_group_shows_details_balances_plan_own_currency_and_cached_copy_offline()
    {
        await Begin();
        // The quote converts the group's USD into the user's EUR at 0.5.
        Api.On("GET", "exchange-rates/quote", new ExchangeRateDto("USD", "EUR", 0.5m, DateTime.Today, "ECB"));
        var vm = await Open();
        Assert.Equal("?from=USD&to=EUR", (await Api.Sent("GET", "exchange-rates/quote")).Query);
        // Ann's balance of 40 USD at the quoted 0.5 rate is 20 EUR, so the caption must show that
        // amount in euros.
        await Until(() => vm.MyBalanceCaption.Contains(Get<ILocalizationService>().FormatMoney(20m, "EUR")), "the balance in euros");
        Assert.Equal(["Ann", "Bob", "Cleo"], vm.Members.Select(m => m.Name));
        // Balances are ordered from highest to lowest: Ann 40, Cleo -10, Bob -30.
        Assert.Equal(["Ann", "Cleo", "Bob"], vm.Balances.Select(m => m.Name));
        // The expenses are sorted before comparing, so this does not depend on the order the list
        // shows them in.
        Assert.Equal(["Dinner", "Taxi"], vm.Expenses.Select(e => e.Source.Description).Order());
        Assert.True(vm.HasBudget && vm.HasPlan && vm.HasActivities && vm.HasPendingAmounts && vm.HasNextAction && vm.CanShowAll);
        Assert.Equal("Snow week", vm.Description);

        // The same group opened while the server cannot be reached shows the copy kept from the load above.
        Preferences.Default.Set("api_base_url", "http://127.0.0.1:9/api/");
        // This ApiService is built while the preference points elsewhere, and the preference is
        // put back at once for the rest of the app.
        var unreachable = new ApiService();
        Preferences.Default.Set("api_base_url", Api.BaseUrl);
        PlatformStubs.Connectivity.NetworkAccess = NetworkAccess.None;
        // The view model gets its other dependencies from the app's services but is handed the
        // unreachable api instance.
        var cached = ActivatorUtilities.CreateInstance<GroupDetailViewModel>(Maui.Services, (IApiService)unreachable);
        // Setting GroupId starts the load, which finds no network and falls back to the copy kept
        // from the load above.
        cached.GroupId = SkiId.ToString();
        await Until(() => cached.IsLoaded && !cached.IsBusy, "the cached copy");
        // Network access is given back before the asserts so a failing assert does not leave the
        // stub offline.
        PlatformStubs.Connectivity.NetworkAccess = NetworkAccess.Internet;
        Assert.True(cached.IsOfflineView && !cached.CanShowAll);
        // The name and the counts, two expenses and three members, come from the cached SkiDetail.
        Assert.Equal(("Ski trip", 2, 3), (cached.GroupName, cached.Expenses.Count, cached.Members.Count));
    }

    [Fact]
    public async Task Filters_show_all_and_pending_amounts_query_the_expense_list()
    {
        await Begin();
        var vm = await Open();
        // Picking a category filters the loaded expenses, leaving only Dinner, the one in Meals.
        vm.SelectFilterCommand.Execute(vm.Filters.First(f => f.Label == "Meals"));
        Assert.Equal(["Dinner"], vm.Expenses.Select(e => e.Source.Description));

        Api.On("GET", $"groups/{SkiId}/expenses", new ExpenseListDto([SkiExpense("Hotel", 300, Bob), SkiExpense("Lift", 100, Ann)], 2, 400, 100, 200));
        await vm.ToggleAllExpensesCommand.ExecuteAsync(null);
        // Showing all expenses fetches the full list with no query.
        Assert.Equal("", (await Api.Sent("GET", $"groups/{SkiId}/expenses")).Query);
        Assert.Equal(["Hotel", "Lift"], vm.Expenses.Select(e => e.Source.Description).Order());
        // The totals line uses the list's total, 400, in the group currency.
        Assert.Contains(Get<ILocalizationService>().FormatMoney(400m, "USD"), vm.TotalsText);

        await vm.ShowPendingAmountsCommand.ExecuteAsync(null);
        Assert.Equal("?pendingOnly=true", Api.Requests.Last(r => r.Path == $"groups/{SkiId}/expenses").Query);

        // The filter menu's paid-by option opens a second chooser, where Bob is picked.
        var run = await Menu(vm.ShowFiltersCommand.ExecuteAsync(null), L("paid_by"));
        await Pick("Bob");
        await Done(run);
        // The payer filter is added to the pending filter set before, not put in its place.
        Assert.Equal($"?payerId={Bob}&pendingOnly=true", Api.Requests.Last(r => r.Path == $"groups/{SkiId}/expenses").Query);
        Assert.True(vm.HasActiveQuery);
        Assert.Contains("Bob", vm.QueryText);

        // Clearing refetches with no query at all.
        await vm.ClearExpenseFiltersCommand.ExecuteAsync(null);
        Assert.Equal("", Api.Requests.Last(r => r.Path == $"groups/{SkiId}/expenses").Query);
        Assert.False(vm.HasActiveQuery);
    }

    [Fact]
    public async Task Manage_menu_offers_each_action_for_role_and_state()
    {
        await Begin();
        var vm = await Open();
        var run = vm.ManageCommand.ExecuteAsync(null);
        await Until(() => Dialog is not null, "the menu");
        // An owner of an active group gets all fourteen options, and Equal on the sequence checks
        // their order too.
        Assert.Equal(new[] { "print_title", "overview_mail_title", "activity_new", "edit_group", "group_photo", "manage_categories", "invite_code",
            "participant_add_title", "participant_archived_title", "archive_group", "guest_links_title", "season_new", "leave_group", "delete_group" }
            .Select(L), Options());
        await Close(L("cancel"));
        await Done(run);

        vm = await Open(SkiDetail(role: "Member", archived: true));
        run = vm.ManageCommand.ExecuteAsync(null);
        await Until(() => Dialog is not null, "the menu");
        // A member of an archived group gets only the four options that need neither ownership nor
        // an active group.
        Assert.Equal(new[] { "print_title", "overview_mail_title", "invite_code", "leave_group" }.Select(L), Options());
        await Close(L("cancel"));
        await Done(run);
    }

    [Fact]
    public async Task Edit_group_sends_the_form_and_refuses_an_empty_name()
    {
        // On a device west of UTC, the stored period keeps its days.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // TZ is set for the process, and the cached zone data is cleared so the local zone is read
        // again from it.
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        TimeZoneInfo.ClearCachedData();
        try
        {
            await Begin();
            // Both dates are at UTC midnight, which in New York falls on the evening before.
            var vm = await Open(SkiDetail() with { StartDate = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), EndDate = new DateTime(2026, 3, 8, 0, 0, 0, DateTimeKind.Utc) });
            var run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("edit_group"));
            await Form();
            // A name of only a space counts as empty.
            Field().Text = " ";
            await Press(L("save"));
            await Until(() => Field().ErrorText == L("field_required"), "the name refused");
            // The refusal happens in the form, before any request.
            Assert.DoesNotContain(Api.Requests, r => r.Method == "PUT");

            Field().Text = "Ski week";
            Api.On("PUT", $"groups/{SkiId}", new GroupDto(SkiId, "Ski week", "Snow week", "USD", DateTime.UtcNow, 3, 80, false));
            Api.On("GET", $"groups/{SkiId}", SkiDetail("Ski week"));
            await Close(L("save"));
            await Done(run);
            var put = (await Api.Sent("PUT", $"groups/{SkiId}")).Json;
            Assert.Equal("Ski week", put.GetProperty("name").GetString());
            // Saving sends the period and the budget along with the name; the budget is the
            // fixture's 500.
            Assert.True(put.GetProperty("setPeriodAndBudget").GetBoolean());
            Assert.Equal(500m, put.GetProperty("budget").GetDecimal());
            // Days 1 and 8 must survive; if the UTC midnights were turned into New York time they
            // would become the evening of the day before.
            Assert.Equal((1, 8), (put.GetProperty("startDate").GetDateTime().Day, put.GetProperty("endDate").GetDateTime().Day));
            Assert.Equal("Ski week", vm.GroupName);
        }
        finally
        {
            // The zone is put back and the cache cleared again, even after a failure, so other
            // tests see the machine's own zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task Group_photo_is_uploaded_from_the_picker_and_removed()
    {
        await Begin();
        var vm = await Open(SkiDetail());
        var photo = Path.Combine(Path.GetTempPath(), "ski-photo.jpg");
        File.WriteAllBytes(photo, [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3]);
        // The media picker stub returns this file as the next photo taken.
        PlatformStubs.MediaPicker.NextPhoto = photo;
        Api.On("POST", $"groups/{SkiId}/image", new { imageUrl = "/images/ski.jpg" });
        Api.On("GET", $"groups/{SkiId}", SkiDetail(image: "/images/ski.jpg"));
        var run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("group_photo"));
        await Pick(L("change_photo"));
        await Done(run);
        // The upload is a multipart body, and the file is sent as group_upload.jpg whatever its
        // local name.
        Assert.Contains("filename=group_upload.jpg", (await Api.Sent("POST", $"groups/{SkiId}/image")).Body);
        // HasGroupImage follows the reload primed with an image URL.
        await Until(() => vm.HasGroupImage, "the photo");

        Api.On("DELETE", $"groups/{SkiId}/image", new { });
        Api.On("GET", $"groups/{SkiId}", SkiDetail());
        run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("group_photo"));
        await Pick(L("remove_photo"));
        await Done(run);
        await Api.Sent("DELETE", $"groups/{SkiId}/image");
        Assert.False(vm.HasGroupImage);
    }

    [Fact]
    public async Task Categories_are_listed_added_and_deleted()
    {
        await Begin();
        var vm = await Open();
        // Every call makes a new id, so the Ski rental in the POST answer and the one in the list
        // are different objects with the same name.
        ExpenseCategoryDto Cat(string name) => new(Guid.NewGuid(), SkiId, name, 0, false);
        var pass = Cat("Lift pass");
        Api.On("GET", $"groups/{SkiId}/categories", new[] { pass });
        var run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("manage_categories"));
        await Until(() => Shows("Lift pass"), "the categories");

        Api.On("POST", $"groups/{SkiId}/categories", Cat("Ski rental"));
        Api.On("GET", $"groups/{SkiId}/categories", new[] { pass, Cat("Ski rental") });
        Field().Text = "Ski rental";
        await Press(L("add"));
        Assert.Equal("Ski rental", (await Api.Sent("POST", $"groups/{SkiId}/categories")).Json.GetProperty("name").GetString());
        await Until(() => Shows("Ski rental"), "the new category");

        // A dropped connection is told as one.
        Api.On("DELETE", $"groups/{SkiId}/categories/{pass.Id}", null, FakeApi.Drop);
        // The delete button is described by the localised action followed by the category's name.
        var delete = Descendants(Dialog!).OfType<Button>().First(b => SemanticProperties.GetDescription(b) == L("delete_category") + " Lift pass");
        delete.SendClicked();
        // Pressing the button opens a confirmation with the same label, which is what closes here.
        await Close(L("delete_category"));
        await Until(() => Shows(L("error_connection")), "the connection error");
        await Close(L("ok"));
        // The dropped DELETE was recorded too; clearing makes Sent below wait for the retried
        // request.
        Api.Requests.Clear();

        Api.On("DELETE", $"groups/{SkiId}/categories/{pass.Id}", new { });
        // The same button is pressed again, since the failed delete left the list as it was.
        delete.SendClicked();
        await Close(L("delete_category"));
        await Api.Sent("DELETE", $"groups/{SkiId}/categories/{pass.Id}");
        await Close(L("done"));
        await Done(run);
        // The menu ends with the page still loaded.
        Assert.True(vm.IsLoaded);
    }

    [Fact]
    public async Task Invite_code_qr_regenerate_share_and_copy()
    {
        await Begin();
        var vm = await Open();
        Api.On("POST", "share-events", new { });
        Api.On("POST", $"groups/{SkiId}/invite-code/regenerate", new { inviteCode = "NEW999" });
        var run = vm.ShowInviteCodeCommand.ExecuteAsync(null);
        // Opening the invite code logs a share event of kind invite on the qr channel, and the
        // dialog shows the QR image.
        var qr = (await Api.Sent("POST", "share-events")).Json;
        Assert.Equal(("invite", "qr"), (qr.GetProperty("kind").GetString(), qr.GetProperty("channel").GetString()));
        Assert.Contains(Descendants(Dialog!).OfType<Image>(), i => i.Source is not null);

        Api.On("GET", $"groups/{SkiId}", SkiDetail(code: "NEW999"));
        // The regenerate label is pressed twice, each press closing the dialog that shows it,
        // before the new code appears.
        await Close(L("regenerate_code"));
        await Close(L("regenerate_code"));
        await Until(() => Shows("NEW999"), "the new code");
        await Close(L("done"));
        await Done(run);
        await Api.Sent("POST", $"groups/{SkiId}/invite-code/regenerate");
        // The page's code follows the reload primed with NEW999.
        Assert.Equal("NEW999", vm.InviteCode);

        await vm.ShareInviteCommand.ExecuteAsync("share");
        // The shared text includes the regenerated code.
        Assert.Contains("NEW999", PlatformStubs.Share.Shared.Last());
        run = vm.CopyInviteCodeCommand.ExecuteAsync(null);
        await Close(L("ok"));
        await Done(run);
        // The copy is checked through the clipboard stub after its notice is closed.
        Assert.Equal("NEW999", await PlatformStubs.Clipboard.GetTextAsync());
    }

    [Fact]
    public async Task Invite_member_by_email()
    {
        await Begin();
        var vm = await Open();
        Api.On("POST", $"groups/{SkiId}/invite", new InviteMemberResponse(true, false, "Invitation sent to dora@example.com"));
        var run = vm.InviteMemberCommand.ExecuteAsync(null);
        await Form();
        Field().Text = "dora@example.com";
        await Close(L("send_invite"));
        Assert.Equal("dora@example.com", (await Api.Sent("POST", $"groups/{SkiId}/invite")).Json.GetProperty("email").GetString());
        await Until(() => Shows("Invitation sent to dora@example.com"), "the result");
        await Close(L("done"));
        await Done(run);
    }

    [Fact]
    public async Task Add_participant_asks_consent_and_adds_despite_an_existing_account()
    {
        await Begin();
        var vm = await Open();
        var run = vm.AddParticipantCommand.ExecuteAsync(null);
        await Form();
        Field(0).Text = "Eve";
        Field(1).Text = "eve@example.com";
        await Press(L("add"));
        // Giving a contact address asks for consent first, and nothing is posted until it is
        // given.
        await Until(() => Shows(L("participant_consent_required")), "consent asked");
        Assert.DoesNotContain(Api.Requests, r => r.Method == "POST" && r.Path.EndsWith("participants"));

        Descendants(Dialog!).OfType<CheckBox>().First().IsChecked = true;
        // The first POST is refused with account_exists and status 409.
        Api.On("POST", $"groups/{SkiId}/participants", new { code = "account_exists", message = "Has an account" }, 409);
        await Press(L("add"));
        // That first attempt did not ask to ignore the existing account.
        Assert.False((await Api.Sent("POST", $"groups/{SkiId}/participants")).Json.GetProperty("ignoreExistingAccount").GetBoolean());
        // The success answer is primed before the user chooses to add anyway, so the retried POST
        // gets it.
        Api.On("POST", $"groups/{SkiId}/participants", SkiMember(Guid.NewGuid(), "Eve", managed: true));
        await Pick(L("participant_add_anyway"));
        await Until(() => Shows(string.Format(L("participant_added_body"), "Eve")), "the participant added");
        var sent = (await Api.Sent("POST", $"groups/{SkiId}/participants")).Json;
        // The retry keeps the consent and adds the flag to ignore the existing account.
        Assert.True(sent.GetProperty("ignoreExistingAccount").GetBoolean() && sent.GetProperty("contactConsent").GetBoolean());
        Assert.Equal(("Eve", "eve@example.com"), (sent.GetProperty("displayName").GetString(), sent.GetProperty("contactEmail").GetString()));
        await Close(L("ok"));
        await Done(run);
    }

    [Fact]
    public async Task Manage_a_participant_without_the_app()
    {
        await Begin();
        var vm = await Open();
        var path = $"groups/{SkiId}/participants/{SkiCleo}";
        // Opens Cleo's member menu, picks the option by its localised key and returns the running
        // command.
        Task<Task> Cleo(string option) => Menu(vm.OpenMemberCommand.ExecuteAsync(vm.Members.First(m => m.UserId == SkiCleo)), L(option));

        Api.On("PUT", path, SkiMember(SkiCleo, "Cleo B", managed: true));
        var run = await Cleo("participant_edit_title");
        await Form();
        Field(0).Text = "Cleo B";
        Field(1).Text = "cleo@new.example";
        await Press(L("save"));
        // A changed contact address asks for consent again.
        await Until(() => Shows(L("participant_consent_required")), "consent for the changed address");
        // Putting back the address on file lets the save go through with no consent asked.
        Field(1).Text = "cleo@example.com";
        // Back pressed while the save is on its way: the save still closes the dialog and the group reloads.
        Api.Hold = new();
        var dialog = Dialog!;
        await Press(L("save"));
        await Api.Sent("PUT", path);
        int Loads() => Api.Requests.Count(r => r.Method == "GET" && r.Path == $"groups/{SkiId}");
        // Loads of the group are counted before the back press so the reload after the held save
        // can be told apart.
        var loads = Loads();
        // Back is pressed while the PUT is still held, then the answer is released.
        dialog.SendBackButtonPressed();
        Api.Hold.SetResult();
        Api.Hold = null;
        await Done(run);
        // The save still ended and the group was loaded again after it.
        Assert.True(Loads() > loads);
        Assert.Equal("Cleo B", (await Api.Sent("PUT", path)).Json.GetProperty("displayName").GetString());

        Api.On("GET", $"settlements/group/{SkiId}/payee/{SkiCleo}", new PayeeDetailsDto(SkiCleo, "Cleo", null, "", true));
        Api.On("PUT", path + "/payment-details", SkiMember(SkiCleo, "Cleo", managed: true));
        run = await Cleo("payment_details");
        await Form();
        Field(0).Text = "BE68 5390 0754 7034";
        await Close(L("save_payment_details"));
        await Done(run);
        // The IBAN typed with spaces is sent with the spaces removed.
        Assert.Equal("BE68539007547034", (await Api.Sent("PUT", path + "/payment-details")).Json.GetProperty("iban").GetString());

        Api.On("POST", path + "/claim-invite", new ClaimInviteResponse("ok", true, "CLAIM1", "https://privavio.example/join/CLAIM1"));
        run = await Cleo("participant_claim_menu");
        await Close(L("participant_claim_send"));
        // The claim invite goes to the participant's contact address from the fixture.
        Assert.Equal("cleo@example.com", (await Api.Sent("POST", path + "/claim-invite")).Json.GetProperty("email").GetString());
        await Until(() => Shows("CLAIM1"), "the claim code");
        await Close(L("done"));
        await Done(run);

        Api.On("POST", path + "/archive", new { });
        run = await Cleo("participant_archive");
        await Close(L("archive_anyway"));
        await Done(run);
        await Api.Sent("POST", path + "/archive");

        Api.On("POST", path + "/erase-personal-data", SkiMember(SkiCleo, "Participant", managed: true));
        run = await Cleo("participant_erase");
        await Close(L("participant_erase_with_name"));
        await Done(run);
        // The erase option with the name anonymises it too, which the query carries.
        Assert.Equal("?anonymizeName=true", (await Api.Sent("POST", path + "/erase-personal-data")).Query);

        // Deleting is refused with has_activity and status 409; the app then explains why Cleo
        // stays.
        Api.On("DELETE", path, new { code = "has_activity" }, 409);
        run = await Cleo("participant_delete");
        await Close(L("participant_delete"));
        await Until(() => Shows(string.Format(L("participant_delete_has_activity"), "Cleo")), "why it stays");
        await Close(L("ok"));
        await Done(run);

        // With a claim pending, the menu offers revoking the claim instead.
        vm = await Open(SkiDetail(claim: true));
        Api.On("DELETE", path + "/claim-invite", new { });
        run = await Cleo("participant_claim_revoke");
        await Close(L("participant_claim_revoke"));
        await Done(run);
        await Api.Sent("DELETE", path + "/claim-invite");
    }

    [Fact]
    public async Task Manage_an_app_member_and_reactivate_an_archived_participant()
    {
        await Begin();
        var vm = await Open();
        // App members are handled under members, not participants.
        var path = $"groups/{SkiId}/members/{Bob}";
        Task<Task> BobMenu(string option) => Menu(vm.OpenMemberCommand.ExecuteAsync(vm.Members.First(m => m.UserId == Bob)), L(option));
        // One PUT answer serves the status, split weight and role changes, each checked by its
        // request body.
        Api.On("PUT", path, SkiMember(Bob, "Bob"));

        var run = await BobMenu("member_status");
        await Pick(L("member_status_away"));
        await Done(run);
        Assert.Equal("away", (await Api.Sent("PUT", path)).Json.GetProperty("status").GetString());

        run = await BobMenu("split_weight");
        await Form();
        Field().Text = "2";
        await Close(L("save"));
        await Done(run);
        Assert.Equal(2m, (await Api.Sent("PUT", path)).Json.GetProperty("splitWeight").GetDecimal());

        run = await BobMenu("member_make_admin");
        await Close(L("member_make_admin"));
        await Done(run);
        Assert.Equal("Admin", (await Api.Sent("PUT", path)).Json.GetProperty("role").GetString());

        Api.On("POST", $"groups/{SkiId}/transfer-ownership", new { });
        run = await BobMenu("transfer_ownership");
        await Close(L("transfer_ownership"));
        await Done(run);
        Assert.Equal(Bob, (await Api.Sent("POST", $"groups/{SkiId}/transfer-ownership")).Json.GetProperty("newOwnerUserId").GetGuid());

        Api.On("DELETE", path, new { });
        // Removing runs through its own command on the member, outside the member menu.
        run = vm.RemoveMemberCommand.ExecuteAsync(vm.Members.First(m => m.UserId == Bob));
        await Close(L("remove_member"));
        await Done(run);
        await Api.Sent("DELETE", path);

        Api.On("POST", $"groups/{SkiId}/participants/{SkiDan}/reactivate", SkiMember(SkiDan, "Dan", managed: true));
        // The archived-participants option lists Dan; picking him reactivates him.
        run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("participant_archived_title"));
        await Pick("Dan");
        await Done(run);
        await Api.Sent("POST", $"groups/{SkiId}/participants/{SkiDan}/reactivate");
    }

    [Fact]
    public async Task Archive_unarchive_new_season_leave_and_delete()
    {
        await Begin();
        var vm = await Open();
        Api.On("POST", $"groups/{SkiId}/archive", new { });
        // The reload after archiving returns the group as archived, which IsArchived follows.
        Api.On("GET", $"groups/{SkiId}", SkiDetail(archived: true));
        var run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("archive_group"));
        await Close(L("archive_anyway"));
        await Done(run);
        await Api.Sent("POST", $"groups/{SkiId}/archive");
        Assert.True(vm.IsArchived);

        Api.On("POST", $"groups/{SkiId}/unarchive", new { });
        Api.On("GET", $"groups/{SkiId}", SkiDetail());
        await vm.UnarchiveCommand.ExecuteAsync(null);
        await Api.Sent("POST", $"groups/{SkiId}/unarchive");
        Assert.False(vm.IsArchived);

        var next = Guid.NewGuid();
        Api.On("POST", $"groups/{SkiId}/copy", new GroupDto(next, "Ski trip (2)", "", "USD", DateTime.UtcNow, 3, 0, false));
        // The copy's detail is the Ski trip fixture under the new id, so the page opened for the
        // new season can load it.
        Api.On("GET", $"groups/{next}", SkiDetail("Ski trip (2)") with { Id = next });
        run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("season_new"));
        await Close(L("season_create"));
        await Done(run);
        var copy = (await Api.Sent("POST", $"groups/{SkiId}/copy")).Json;
        Assert.Equal("Ski trip (2)", copy.GetProperty("name").GetString());
        // The new season takes over the participants without the app.
        Assert.True(copy.GetProperty("includeParticipantsWithoutApp").GetBoolean());
        // Creating the season opens the new group's page.
        await Until(() => Current.BindingContext is GroupDetailViewModel { GroupName: "Ski trip (2)" }, "the new season");

        // The original group is opened again, since the page now shows the copy.
        vm = await Open();
        Api.On("POST", $"groups/{SkiId}/leave", new { });
        run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("leave_group"));
        await Close(L("leave_anyway"));
        await Done(run);
        await Api.Sent("POST", $"groups/{SkiId}/leave");
        // Leaving the group returns to the groups list.
        await Until(() => Current is GroupsPage, "the groups list");

        vm = await Open();
        Api.On("DELETE", $"groups/{SkiId}", new { });
        run = await Menu(vm.ManageCommand.ExecuteAsync(null), L("delete_group"));
        await Close(L("delete_group"));
        await Done(run);
        await Api.Sent("DELETE", $"groups/{SkiId}");
        // Deleting the group also returns to the groups list.
        await Until(() => Current is GroupsPage, "the groups list");
    }
}
