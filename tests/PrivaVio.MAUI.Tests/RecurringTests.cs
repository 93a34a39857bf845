/*
 * Drives the recurring-items dialogs of a group page against a fake API. The Fixtures part defines
 * a group Home with Ann, Bob and a managed member Kid, along with a Rent series and a weekly
 * pocket money plan. OpenGroup starts the app, primes the group and its recurring overview, and
 * pushes the group page. Each test starts OpenRecurringCommand without await, walks the dialogs
 * with Press and Tap, checks the JSON sent, then presses Done and awaits the command. _tapped
 * holds the dialog last tapped, so Tap and Opened act only once a new dialog has replaced it.
 */
using System.Reflection;
using Microsoft.Maui.Controls;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Views;
using static PrivaVio.MAUI.Tests.Fixtures;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public static partial class Fixtures
{
    public static readonly Guid RecGroupId = Guid.Parse("00000000-0000-0000-0000-0000000010c1"),
        RecKid = Guid.Parse("00000000-0000-0000-0000-0000000010d1"), RecSeriesId = Guid.Parse("00000000-0000-0000-0000-0000000010e1"),
        RecAllowanceId = Guid.Parse("00000000-0000-0000-0000-0000000010f1"), RecEntryId = Guid.Parse("00000000-0000-0000-0000-0000000010f2");

    /// <summary>
    /// The group lists Ann as owner, Bob, and Kid as a managed member, with no expenses or
    /// balances.
    /// </summary>
    public static GroupDetailDto RecGroup => new(RecGroupId, "Home", null, "EUR", DateTime.UtcNow, false, "HOME1", "Owner",
        [new(Ann, "Ann", "ann@example.com", "Owner"), new(Bob, "Bob", "bob@example.com", "Member"),
         new(RecKid, "Kid", "", "Member", IsManaged: true)], [], []);

    public static RecurringSeriesDto RecRent => new(RecSeriesId, RecGroupId, "expense", "Rent", 700m, "EUR", Ann, "Ann", null, null,
        true, 2, null, "monthly", 1, DateTime.UtcNow.Date, null, DateTime.UtcNow.Date.AddMonths(1), 1, false, null, true, null, Ann, true);

    /// <summary>
    /// The 12 credit on this plan is what the overview shows as the allowance's credit.
    /// </summary>
    public static AllowanceDto RecPocket => new(RecAllowanceId, RecGroupId, RecKid, "Kid", Ann, "Ann", 5m, "EUR", "weekly", 1,
        DateTime.UtcNow.Date, null, DateTime.UtcNow.Date.AddDays(7), false, true, null, null, 12m, true);

    /// <summary>
    /// Defaults to the Rent series and no pocket money or wallets; canAdd false makes adding a new
    /// cost end at the free-plan limit message.
    /// </summary>
    public static RecurringOverviewDto RecOverview(bool canAdd = true, List<RecurringSeriesDto>? series = null,
        List<AllowanceDto>? pockets = null, List<WalletDto>? wallets = null) =>
        new(RecGroupId, "EUR", series ?? [RecRent], pockets ?? [], wallets ?? [], new(false, 1, 2, 0, 1, canAdd, true), true);
}

public class RecurringTests
{
    static string G => $"groups/{RecGroupId}";
    /// <summary>
    /// Set by Tap just before tapping, and compared with the open dialog so that waits ignore the
    /// dialog the tap came from.
    /// </summary>
    static DialogPage? _tapped;

    /// <summary>
    /// Matches the whole label text exactly on the open dialog; false while no dialog is open.
    /// </summary>
    static bool Shows(string text) => Dialog is { } d && Descendants(d).OfType<Label>().Any(l => l.Text == text);
    static T Nth<T>(int i) => Descendants(Dialog!).OfType<T>().ElementAt(i);
    static InputField Field(int i) => Nth<InputField>(i);

    /// <summary>Waits for the dialog opened by the last tap, with at least n controls of a kind.</summary>
    static Task Opened<T>(int n = 1) => Until(() => Dialog is { } d && d != _tapped && Descendants(d).OfType<T>().Count() >= n, "the form");
    /// <summary>
    /// Counts recorded requests by exact method and path; tests wait on it to see a reload, which
    /// shows up as a second GET of the same path.
    /// </summary>
    static int Count(string method, string path) => Api.Requests.Count(r => r.Method == method && r.Path == path);

    /// <summary>Taps a list row or option (a label under a tap gesture) on a newly shown dialog.</summary>
    static async Task Tap(string text)
    {
        (View, TapGestureRecognizer)? Find()
        {
            // Finds nothing while no dialog is open or the tapped one is still showing, so a row
            // is never taken from the dialog being left.
            if (Dialog is not { } d || d == _tapped) return null;
            // Walks up from each matching label towards the dialog page, stopping below it, and
            // takes the first view with a tap gesture, so a label inside a tappable row resolves
            // to the row.
            foreach (var label in Descendants(d).OfType<Label>().Where(l => l.Text == text))
                for (Element? e = label; e is View v && e.Parent is not DialogPage; e = e.Parent)
                    if (v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } t) return (v, t);
            return null;
        }
        await Until(() => Find() is not null, "a row " + text);
        // Find runs again because Until only reports that a match exists.
        var (view, tap) = Find()!.Value;
        // Recorded before the tap, so the next Tap or Opened waits for the dialog this tap shows.
        _tapped = Dialog;
        TestApp.Tap(view);
    }

    /// <summary>
    /// Begin runs first, then the group and overview are primed before the page is pushed, so the
    /// page's first load gets these answers.
    /// </summary>
    static async Task<GroupDetailViewModel> OpenGroup(RecurringOverviewDto overview)
    {
        await Begin();
        Api.On("GET", G, RecGroup);
        Api.On("GET", G + "/recurring", overview);
        await Get<Services.AppNavigator>().PushGroupDetailAsync(RecGroupId);
        var vm = (GroupDetailViewModel)Current.BindingContext;
        await Until(() => vm.GroupDetail is not null && !vm.IsBusy, "the group");
        return vm;
    }

    [Fact]
    public async Task Overview_shows_series_and_sets_up_a_recurring_transfer()
    {
        var vm = await OpenGroup(RecOverview());
        Api.On("POST", G + "/recurring", new { });
        var run = vm.OpenRecurringCommand.ExecuteAsync(null);
        // Both the Rent row and the free-plan line must be showing before New is pressed.
        await Until(() => Shows("Rent") && Shows("1 of 2 included in the free plan. Pro has no limit."), "the overview");
        await Press("New");
        await Tap("Recurring transfer"); await Opened<InputField>();
        // A comma decimal is accepted: "25,50" is sent as 25.5.
        Field(0).Text = "25,50";
        await Press("Set up");
        var sent = (await Api.Sent("POST", G + "/recurring")).Json;
        Assert.Equal(("transfer", "monthly", 1, 25.5m), (sent.GetProperty("kind").GetString(), sent.GetProperty("frequency").GetString(),
            sent.GetProperty("interval").GetInt32(), sent.GetProperty("amount").GetDecimal()));
        // No picker was touched, so the form's defaults make Ann pay Bob.
        Assert.Equal((Ann, Bob), (sent.GetProperty("fromUserId").GetGuid(), sent.GetProperty("toUserId").GetGuid()));
        // Saving fetches the overview again, which is its second GET.
        await Until(() => Count("GET", G + "/recurring") == 2, "the overview reloaded");
        await Press("Done");
        await run;
        // Closing the overview with Done reloads the group page as well.
        await Until(() => Count("GET", G) == 2, "the group reloaded");
    }

    [Fact]
    public async Task Series_is_paused_changed_and_stopped()
    {
        var vm = await OpenGroup(RecOverview());
        Api.On("PUT", "recurring/" + RecSeriesId, RecRent);
        Api.On("DELETE", "recurring/" + RecSeriesId);
        var run = vm.OpenRecurringCommand.ExecuteAsync(null);
        // Tapping a row opens its menu; Pause sends the series with isPaused true.
        await Tap("Rent"); await Tap("Pause");
        Assert.True((await Api.Sent("PUT", "recurring/" + RecSeriesId)).Json.GetProperty("isPaused").GetBoolean());
        // The edit form has at least two inputs; the second holds the amount, sent as 720.
        await Tap("Rent"); await Tap("Change"); await Opened<InputField>(2);
        Field(1).Text = "720";
        await Press("Save changes");
        // Waiting for a second PUT lets Sent below return the edit, not the pause.
        await Until(() => Count("PUT", "recurring/" + RecSeriesId) == 2, "the change");
        var edit = (await Api.Sent("PUT", "recurring/" + RecSeriesId)).Json;
        Assert.Equal((720m, "monthly", true), (edit.GetProperty("amount").GetDecimal(), edit.GetProperty("frequency").GetString(),
            edit.GetProperty("clearEndDate").GetBoolean()));
        // Stop asks for confirmation, which is answered with a second Stop press.
        await Tap("Rent"); await Tap("Stop"); await Press("Stop");
        await Api.Sent("DELETE", "recurring/" + RecSeriesId);
        await Press("Done");
        await run;
    }

    [Fact]
    public async Task New_cost_opens_add_expense_monthly_unless_the_free_plan_is_full()
    {
        // With canAdd false, the first attempt ends at the limit message instead of a form.
        var vm = await OpenGroup(RecOverview(canAdd: false));
        var run = vm.OpenRecurringCommand.ExecuteAsync(null);
        await Press("New"); await Tap("Recurring expense");
        await Until(() => Shows("The free plan includes a limited number of recurring items. Upgrade to Pro for more."), "the limit");
        // The answer is swapped before Cancel, so the next attempt sees a plan with room.
        Api.On("GET", G + "/recurring", RecOverview());
        await Press("Cancel");
        await Press("New"); await Tap("Recurring expense");
        // The command ends once it has opened the add-expense page, with the repeat preset set to
        // monthly.
        await run;
        await Until(() => Current is AddExpensePage, "the add-expense page");
        Assert.Equal("monthly", ((AddExpenseViewModel)Current.BindingContext).RepeatPreset);
    }

    [Fact]
    public async Task Pocket_money_is_set_up_changed_topped_up_paused_and_stopped()
    {
        var vm = await OpenGroup(RecOverview(pockets: [RecPocket]));
        string a = "allowances/" + RecAllowanceId;
        Api.On("POST", G + "/allowances", RecPocket); Api.On("PUT", a, RecPocket);
        Api.On("POST", a + "/entries", RecPocket); Api.On("DELETE", a);
        var run = vm.OpenRecurringCommand.ExecuteAsync(null);
        // The amount is separated from the euro sign by a no-break space, U+00A0, and the 12.00
        // comes from RecPocket's credit.
        await Until(() => Shows("Credit: €\u00A012.00"), "the allowance");
        await Press("New"); await Tap("New pocket money"); await Opened<InputField>();
        // Index 2 is Kid in the member order Ann, Bob, Kid, as the childUserId assertion confirms.
        Nth<Picker>(0).SelectedIndex = 2;
        Field(0).Text = "5";
        await Press("Set up");
        var made = (await Api.Sent("POST", G + "/allowances")).Json;
        // The giver defaults to Ann and the frequency to weekly.
        Assert.Equal((RecKid, Ann, 5m, "weekly"), (made.GetProperty("childUserId").GetGuid(), made.GetProperty("givenByUserId").GetGuid(),
            made.GetProperty("amount").GetDecimal(), made.GetProperty("frequency").GetString()));
        await Tap("Kid"); await Tap("Change"); await Opened<InputField>();
        Field(0).Text = "7";
        await Press("Save changes");
        Assert.Equal(7m, (await Api.Sent("PUT", a)).Json.GetProperty("amount").GetDecimal());
        // The deduction form takes an amount and a note, which are sent as an entry of kind
        // deduction.
        await Tap("Kid"); await Tap("Deduct an amount"); await Opened<InputField>(2);
        Field(0).Text = "2"; Field(1).Text = "Lost key";
        await Press("Save changes");
        var entry = (await Api.Sent("POST", a + "/entries")).Json;
        Assert.Equal(("deduction", 2m, "Lost key"), (entry.GetProperty("kind").GetString(), entry.GetProperty("amount").GetDecimal(),
            entry.GetProperty("note").GetString()));
        await Tap("Kid"); await Tap("Pause");
        // Pausing is the second PUT to the plan, after the change.
        await Until(() => Count("PUT", a) == 2, "the pause");
        Assert.True((await Api.Sent("PUT", a)).Json.GetProperty("isPaused").GetBoolean());
        await Tap("Kid"); await Tap("Stop"); await Press("Stop");
        await Api.Sent("DELETE", a);
        await Press("Done");
        await run;
    }

    [Fact]
    public async Task Pocket_money_second_giver_lists_the_members_and_is_sent_after_the_giver()
    {
        var vm = await OpenGroup(RecOverview());
        Api.On("POST", G + "/allowances", RecPocket);
        var run = vm.OpenRecurringCommand.ExecuteAsync(null);
        await Press("New"); await Tap("New pocket money"); await Opened<InputField>();
        // The second-giver picker starts with "None" and then lists every member in group order,
        // Kid included, so index 2 below is Bob.
        Assert.Equal(["None", "Ann", "Bob", "Kid"], Nth<Picker>(2).Items);
        Nth<Picker>(2).SelectedIndex = 2;
        Field(0).Text = "5";
        await Press("Set up");
        var made = (await Api.Sent("POST", G + "/allowances")).Json;
        // The main giver, Ann by default, comes first and the second giver follows.
        Assert.Equal([Ann, Bob], made.GetProperty("giverUserIds").EnumerateArray().Select(g => g.GetGuid()));
        await Press("Done");
        await run;
    }

    [Fact]
    public async Task Pocket_money_change_without_an_end_date_removes_it()
    {
        // A copy of the plan ending six months from today, so there is an end date for the change
        // to remove.
        var ending = RecPocket with { EndDate = DateTime.UtcNow.Date.AddMonths(6) };
        var vm = await OpenGroup(RecOverview(pockets: [ending]));
        Api.On("PUT", "allowances/" + RecAllowanceId, RecPocket);
        var run = vm.OpenRecurringCommand.ExecuteAsync(null);
        await Tap("Kid"); await Tap("Change"); await Opened<CheckBox>();
        // Unchecking the first box drops the end date, which is sent as clearEndDate true.
        Nth<CheckBox>(0).IsChecked = false;
        await Press("Save changes");
        var change = (await Api.Sent("PUT", "allowances/" + RecAllowanceId)).Json;
        Assert.True(change.GetProperty("clearEndDate").GetBoolean());
        // The unchanged amount of 5 is still sent with the change.
        Assert.Equal(5m, change.GetProperty("amount").GetDecimal());
        await Press("Done");
        await run;
    }

    [Fact]
    public async Task Wallet_movement_is_deleted_and_a_member_marked_shared_account()
    {
        // There are two movements: a payment with no entry id, and an extra with a note and an
        // entry id, which is the one removed.
        var wallet = new WalletDto(RecGroupId, RecKid, "Kid", "shared_account", "EUR", null, 30m, 10m, 20m,
            [new("payment_in", DateTime.UtcNow.Date, 25m, null, null, false), new("extra", DateTime.UtcNow.Date, 5m, "Birthday", RecEntryId, true)]);
        var vm = await OpenGroup(RecOverview(wallets: [wallet]));
        Api.On("GET", $"{G}/wallets/{RecKid}", wallet);
        Api.On("DELETE", "allowance-entries/" + RecEntryId);
        Api.On("PUT", $"{G}/shared-account/{RecKid}", new { });
        var run = vm.OpenRecurringCommand.ExecuteAsync(null);
        await Tap("Kid");
        // The movement kind payment_in shows as "Payment received".
        await Until(() => Shows("Payment received"), "the movements");
        // An extra with a note shows as its kind and note joined by a middle dot.
        await Tap("Extra · Birthday");
        await Press("Remove");
        await Api.Sent("DELETE", "allowance-entries/" + RecEntryId);
        // Removing a movement fetches the wallet again, which is its second GET.
        await Until(() => Count("GET", $"{G}/wallets/{RecKid}") == 2, "the wallet reloaded");
        await Press("Done");
        await Press("New"); await Tap("Shared account"); await Opened<CheckBox>();
        Nth<CheckBox>(0).IsChecked = true;
        await Press("Save changes");
        Assert.True((await Api.Sent("PUT", $"{G}/shared-account/{RecKid}")).Json.GetProperty("isSharedAccount").GetBoolean());
        await Press("Done");
        await run;
    }

    [Fact]
    public async Task Transfer_without_amount_or_to_oneself_is_refused()
    {
        var vm = await OpenGroup(RecOverview());
        var run = vm.OpenRecurringCommand.ExecuteAsync(null);
        await Press("New"); await Tap("Recurring transfer"); await Opened<InputField>();
        // With no amount, the form stays open with the amount error on the first input.
        await Press("Set up");
        await Until(() => Field(0).ErrorText == "Enter an amount greater than zero.", "the amount error");
        Field(0).Text = "10";
        // Index 0 of the second picker names Ann, the default payer, so both sides are the same
        // person and nothing is posted.
        Nth<Picker>(1).SelectedIndex = 0;
        await Press("Set up");
        await Until(() => Shows("Choose two different people."), "the same-person error");
        Assert.Equal(0, Count("POST", G + "/recurring"));
        await Press("Cancel"); await Press("Done");
        await run;
    }
}
