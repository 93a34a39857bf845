/*
 * Runs the MAUI app against a fake API and checks both what the view models show and what JSON the
 * app sends. Fixtures.PrimeHoliday registers canned answers for the groups list, the Trip detail
 * and its settlement suggestions. Each test calls Begin, primes the fake API, then runs commands
 * or presses dialog buttons and waits for pages to change. Answers must be registered before the
 * request that needs them, and a later registration for the same method and path is what later
 * requests get. Commands that wait on a dialog are started without await and awaited once the
 * dialog is answered.
 */
using System.Reflection;
using Microsoft.Maui.Controls;
using PrivaVio.Core.Constants;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Localization;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Views;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public static partial class Fixtures
{
    public static readonly Guid Holiday = Guid.Parse("00000000-0000-0000-0000-00000000a001");
    public static readonly Guid Loft = Guid.Parse("00000000-0000-0000-0000-00000000a002");

    /// <summary>
    /// Every group built here is in EUR with MyBalance -30, matching the -30 balance Ann has in the
    /// Trip detail; only the id, name and archived flag vary.
    /// </summary>
    public static GroupDto GroupOf(Guid id, string name, bool archived = false) =>
        new(id, name, "", "EUR", DateTime.UtcNow, 2, 300m, archived, MyBalance: -30m);

    /// <summary>Ann owes Bob 30 in Trip, where Bob paid a dinner.</summary>
    public static void PrimeHoliday(FakeApi api)
    {
        api.On("GET", "groups", new[] { GroupOf(Holiday, "Trip") });
        // The Trip detail has two members and one 60 dinner paid by Bob, with balances of -30 and
        // +30 that sum to zero.
        api.On("GET", $"groups/{Holiday}", new GroupDetailDto(Holiday, "Trip", null, "EUR", DateTime.UtcNow, false, "ABC", "Member",
            [new(Ann, "Ann", "ann@example.com", "Member"), new(Bob, "Bob", "bob@example.com", "Owner")],
            [new(Guid.NewGuid(), "Dinner", 60m, "EUR", "Bob", Bob, Bob, DateTime.UtcNow)],
            [new(Ann, "Ann", -30m), new(Bob, "Bob", 30m)]));
        // This single suggestion, Ann paying Bob 30, is what the dashboard turns into its one "Pay
        // Bob" action.
        api.On("GET", $"settlements/group/{Holiday}/suggestions", new[] { new SettlementSuggestionDto(Ann, "Ann", Bob, "Bob", 30m) });
    }
}

/// <summary>
/// Each test starts with Begin, since the fake API, the current page and the open dialog are static
/// members reached through TestApp.
/// </summary>
public class GroupsTests
{
    /// <summary>
    /// Waits for the dashboard and its first load, then loads once more, because the fake API is
    /// primed after Begin and the first load may have run before that.
    /// </summary>
    static async Task<DashboardViewModel> Dashboard()
    {
        await Until(() => Current is DashboardPage, "the dashboard");
        var vm = (DashboardViewModel)Current.BindingContext;
        await Until(() => vm.IsLoaded && !vm.IsBusy, "the first load");
        await vm.LoadCommand.ExecuteAsync(null);
        return vm;
    }

    static async Task GroupPageOpens(Guid id)
    {
        await Until(() => Current is GroupDetailPage { BindingContext: GroupDetailViewModel { GroupDetail: not null } }, "the group page");
        Assert.Equal(id.ToString(), ((GroupDetailViewModel)Current.BindingContext).GroupId);
    }

    /// <summary>
    /// Takes the index-th control of type T among the open dialog's descendants, in the order
    /// Descendants yields them; ElementAt throws if there are fewer.
    /// </summary>
    static T Field<T>(int index = 0) where T : Element => Descendants(Dialog!).OfType<T>().ElementAt(index);

    [Fact]
    public async Task Dashboard_sums_the_groups_and_opens_actions_and_expenses()
    {
        await Begin();
        Fixtures.PrimeHoliday(Api);
        var vm = await Dashboard();
        var loc = Get<ILocalizationService>();
        // Formatting through the same localization service keeps the check independent of the
        // culture's money format.
        Assert.Equal(loc.FormatMoney(30m, "EUR"), vm.ToPayText);
        Assert.Equal("in 1 groups", vm.ToPayCaption);
        Assert.Equal("Pay Bob", Assert.Single(vm.Actions).Title);
        Assert.Equal("Trip", Assert.Single(vm.Bars).Label);
        Assert.Equal("Dinner", Assert.Single(vm.RecentExpenses).Description);
        Assert.Equal("Open actions: 1", vm.Subtitle);

        // The action opens the settlements of its group; popping back afterwards puts the
        // dashboard on top again before the expense is opened.
        await vm.OpenActionCommand.ExecuteAsync(vm.Actions[0]);
        await Until(() => Current is SettlementsPage, "the settlements page");
        Assert.Equal(Fixtures.Holiday.ToString(), ((SettlementsViewModel)Current.BindingContext).GroupId);
        await Get<AppNavigator>().PopAsync();
        await vm.OpenExpenseCommand.ExecuteAsync(vm.RecentExpenses[0]);
        await GroupPageOpens(Fixtures.Holiday);
    }

    [Fact]
    public async Task Satisfaction_prompt_is_shown_scored_and_dismissed()
    {
        await Begin();
        // An error alert or prompt of an earlier test would count against this session's prompt.
        typeof(SessionHealth).GetField("_errors", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);
        // The flag is an instance field of FeedbackPrompts, so this works only while Get returns
        // that concrete type for IFeedbackPrompts.
        typeof(FeedbackPrompts).GetField("_promptShownThisSession", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Get<IFeedbackPrompts>(), false);
        Fixtures.PrimeHoliday(Api);
        Api.On("GET", "feedback/prompt-state", new { eligibleForSatisfactionPrompt = true });
        Api.On("POST", "feedback/prompt-state", new { });
        Api.On("POST", "feedback", new { id = Guid.NewGuid() });
        var vm = await Dashboard();
        await vm.CheckSatisfactionAsync();
        Assert.True(vm.ShowSatisfaction);
        Assert.Equal("satisfaction_shown", (await Api.Sent("POST", "feedback/prompt-state")).Json.GetProperty("event").GetString());

        // Not awaited: the command waits for the thanks dialog, so awaiting here would block
        // before Close is pressed.
        var run = vm.RateSatisfactionCommand.ExecuteAsync("5");
        // A note typed and then closed is not sent; the score is.
        await Until(() => Dialog is not null, "the thanks");
        Descendants(Dialog!).OfType<Editor>().Single().Text = "Great";
        await Press("Close");
        await Until(() => run.IsCompleted, "the score sent");
        Assert.False(vm.ShowSatisfaction);
        var sent = (await Api.Sent("POST", "feedback")).Json;
        Assert.Equal((5, System.Text.Json.JsonValueKind.Null), (sent.GetProperty("score").GetInt32(), sent.GetProperty("message").ValueKind));
        await vm.DismissSatisfactionCommand.ExecuteAsync(null);
        // Sent yields the dismissal here, the later of the two prompt-state posts.
        Assert.Equal("satisfaction_dismissed", (await Api.Sent("POST", "feedback/prompt-state")).Json.GetProperty("event").GetString());
    }

    [Fact]
    public async Task Groups_list_splits_active_and_archived_and_opens_a_group()
    {
        await Begin();
        Fixtures.PrimeHoliday(Api);
        var vm = await Dashboard();
        // Registered after the dashboard has loaded, so only the groups page gets the second,
        // archived group.
        Api.On("GET", "groups", new[] { Fixtures.GroupOf(Fixtures.Holiday, "Trip"), Fixtures.GroupOf(Fixtures.Loft, "Flat", archived: true) });
        await vm.ShowAllGroupsCommand.ExecuteAsync(null);
        await Until(() => Current is GroupsPage, "the groups page");
        var groups = (GroupsViewModel)Current.BindingContext;
        await Until(() => groups.IsLoaded && !groups.IsBusy, "the groups");
        Assert.Equal("Trip", Assert.Single(groups.ActiveGroups).Name);
        Assert.Equal("Flat", Assert.Single(groups.ArchivedGroups).Name);
        Assert.Equal("1 active · 1 archived", groups.Subtitle);

        await groups.NavigateToGroupDetailCommand.ExecuteAsync(groups.ActiveGroups[0]);
        await GroupPageOpens(Fixtures.Holiday);
    }

    [Fact]
    public async Task Create_group_refuses_an_empty_name_then_sends_the_form_and_opens_it()
    {
        await Begin();
        Fixtures.PrimeHoliday(Api);
        // The created group comes back with the Trip id, so opening it afterwards loads the detail
        // that PrimeHoliday registered.
        Api.On("POST", "groups", Fixtures.GroupOf(Fixtures.Holiday, "Flat"));
        var vm = Get<GroupsViewModel>();
        var run = vm.CreateGroupCommand.ExecuteAsync(null);
        // Pressing with an empty name keeps the form open and puts the required-field error on the
        // first input.
        await Press("Create group");
        Assert.Equal("This field is required.", Field<InputField>().ErrorText);

        Field<InputField>().Text = "Flat";
        // Indexes come from GroupKinds.All and SupportedLocales.Currencies, so the chosen kind and
        // currency do not depend on a hard-coded position.
        Field<Picker>(0).SelectedIndex = GroupKinds.All.ToList().IndexOf("household");
        Field<Picker>(1).SelectedIndex = SupportedLocales.Currencies.ToList().FindIndex(c => c.Code == "CHF");
        Field<CheckBox>().IsChecked = true;
        Field<DatePicker>(0).Date = new DateTime(2026, 1, 1);
        Field<DatePicker>(1).Date = new DateTime(2026, 6, 30);
        Field<InputField>(2).Text = "1200";
        await Press("Create group");
        await run;
        var sent = (await Api.Sent("POST", "groups")).Json;
        Assert.Equal(("Flat", "CHF", "household", 1200m), (sent.GetProperty("name").GetString(), sent.GetProperty("currency").GetString(),
            sent.GetProperty("kind").GetString(), sent.GetProperty("budget").GetDecimal()));
        // Only the date prefix is checked, since the serialized end date may carry a time part.
        Assert.StartsWith("2026-06-30", sent.GetProperty("endDate").GetString());
        await GroupPageOpens(Fixtures.Holiday);
    }

    [Fact]
    public async Task Join_by_code_takes_an_open_spot_after_the_codes_the_server_answers()
    {
        await Begin();
        Fixtures.PrimeHoliday(Api);
        Api.On("GET", "groups/invite-preview/ABC123", new InvitePreviewDto("group", Fixtures.Holiday, "Trip", "EUR",
            OpenSpots: [new(Fixtures.Bob, "Bob")]));
        var vm = Get<GroupsViewModel>();
        var run = vm.JoinGroupCommand.ExecuteAsync(null);
        await Until(() => Dialog is not null, "the join dialog");
        var join = Dialog!;
        var code = Field<InputField>();
        code.Text = "ABC123";

        // Runs one attempt: registers the answer and status, clears recorded requests so the wait
        // sees only this attempt, presses Join, picks Bob in the chooser, then waits for the join
        // request.
        async Task JoinAsSpot(object answer, int status)
        {
            Api.On("POST", "groups/join", answer, status);
            Api.Requests.Clear();
            await Press("Join");
            await Until(() => Dialog != join, "the spot chooser");
            await Dialog!.CloseAsync(Fixtures.Bob.ToString());   // the tap on "Bob"
            // A refused join leaves the join dialog open with an error on the code field; a
            // successful one means it is no longer the open dialog.
            await Until(() => Api.Requests.Any(r => r.Path == "groups/join") && (Dialog != join || code.ErrorText != ""), "the join answer");
        }

        // A 409 spot_taken and a 403 limit_members each keep the dialog open with their own
        // message; the 200 answer then lets the command finish.
        await JoinAsSpot(new { code = "spot_taken", message = "taken" }, 409);
        Assert.Equal("Someone else has just taken this place. Choose another one.", code.ErrorText);
        await JoinAsSpot(new { code = "limit_members", message = "full" }, 403);
        Assert.Equal("This group has reached the free limit of 10 members.", code.ErrorText);
        await JoinAsSpot(Fixtures.GroupOf(Fixtures.Holiday, "Trip"), 200);
        await run;
        var sent = (await Api.Sent("POST", "groups/join")).Json;
        Assert.Equal(("ABC123", Fixtures.Bob.ToString()), (sent.GetProperty("code").GetString(), sent.GetProperty("spotId").GetString()));
        await GroupPageOpens(Fixtures.Holiday);
    }

    /// <summary>A view of a set size, as a platform would measure it.</summary>
    sealed class Card : BoxView { protected override Size MeasureOverride(double w, double h) => new(80, 20); }

    /// <summary>
    /// Each card measures 80 by 20 inside a 100-wide layout; with StackOnPhone set, the first child
    /// must end up above the second.
    /// </summary>
    [Fact]
    public void Group_cards_stacked_on_a_phone_keep_their_order()
    {
        var (first, second) = (new Card(), new Card());
        var wrap = new WrapLayout { StackOnPhone = true, Children = { first, second } };
        ((Microsoft.Maui.ILayout)wrap).CrossPlatformMeasure(100, double.PositiveInfinity);
        ((Microsoft.Maui.ILayout)wrap).CrossPlatformArrange(new Rect(0, 0, 100, 100));
        Assert.True(first.Frame.Y < second.Frame.Y);
    }
}
