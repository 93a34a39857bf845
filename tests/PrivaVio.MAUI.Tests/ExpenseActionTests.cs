/*
 * Drives the group detail view model against FakeApi through the expense-side flows: asking for an
 * amount and deleting, disputes, guest links, receipts, activities, PDF reports and overview
 * mails. Every test first calls Open, which primes the group and its suggestions, pushes the page
 * and clears the recorded requests, so later Api.Sent checks only see what the flow itself sent. A
 * flow starts a command without awaiting it, answers the dialogs it raises with Choose and Press,
 * asserts the request bodies and queries, and only then awaits the task. Primed answers stay for
 * later requests to the same method and path, so a test reprimes a path when the server's answer
 * must change.
 */
using Microsoft.Maui.Controls;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.Stubs;
using static PrivaVio.MAUI.Tests.Fixtures;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public static partial class Fixtures
{
    public static readonly Guid OutingId = Guid.Parse("00000000-0000-0000-0000-0000000008a1"),
        SupperId = Guid.Parse("00000000-0000-0000-0000-0000000008e1"), WalkId = Guid.Parse("00000000-0000-0000-0000-0000000008c1");

    /// <summary>
    /// Every call uses WalkId, so an activity primed under another name, as in the add and edit
    /// flows, is still the same activity to the app.
    /// </summary>
    public static ActivityDto Walk(string name = "Hike") => new(WalkId, name, null, null, Ann, [Ann, Bob], 1, 30m);

    /// <summary>
    /// With withDinner true the group has the single expense SupperId, with its receipt and
    /// pending-amount flags set, which Open waits for as one expense; withDinner false is the
    /// reload after that expense is deleted. The balances -15 and 15 add up to zero.
    /// </summary>
    public static GroupDetailDto Outing(bool withDinner = true) => new(OutingId, "Outing", null, "EUR", DateTime.UtcNow, false, "CODE", "Owner",
        [new(Ann, "Ann", "ann@example.com", "Owner"), new(Bob, "Bob", "bob@example.com", "Member")],
        withDinner ? [new(SupperId, "Dinner", 30m, "EUR", "Bob", Bob, Bob, DateTime.Today, HasReceipt: true, IsAmountPending: true)] : [],
        [new(Ann, "Ann", -15m), new(Bob, "Bob", 15m)], Activities: [Walk()], OpenDisputesForMe: 1);

    /// <summary>
    /// The two shares of 15 add up to the 30 total, and the delete flow waits for these details
    /// before confirming.
    /// </summary>
    public static ExpenseDto SupperFull() => new(SupperId, OutingId, "Dinner", 30m, "EUR", Bob, "Bob", Bob, DateTime.Today, DateTime.UtcNow,
        null, null, null, [new(Ann, "Ann", 15m), new(Bob, "Bob", 15m)]);

    /// <summary>
    /// The three flags fill the dispute's last three fields in order: resolve, withdraw, remove.
    /// Every dispute built here is open, on SupperId, for 30 with reason wrong_amount, and its
    /// about text is what the disputes list is picked by.
    /// </summary>
    public static DisputeDto Objection(Guid id, string about, bool resolve, bool withdraw = false, bool remove = false) =>
        new(id, SupperId, about, 30m, DateTime.Today, Bob, "Bob", false, "wrong_amount", null, "open", null, null,
            DateTime.UtcNow, null, resolve, withdraw, remove);
}

public class ExpenseActionTests
{
    /// <summary>
    /// Buttons and labels are found by their shown text, so keys go through the app's own
    /// localisation service.
    /// </summary>
    static string T(string key) => Get<Services.ILocalizationService>().T(key);
    /// <summary>
    /// Only Labels are searched, and only while a dialog is open; text in an Entry does not count
    /// here.
    /// </summary>
    static bool Shows(string text) => Dialog is { } d && Descendants(d).OfType<Label>().Any(l => l.Text?.Contains(text) == true);
    /// <summary>
    /// ElementAt throws when there are too few controls of the type, so callers wait with UntilIn
    /// first.
    /// </summary>
    static T1 In<T1>(int index = 0) => Descendants(Dialog!).OfType<T1>().ElementAt(index);
    /// <summary>
    /// The type's name is passed as the description of the wait.
    /// </summary>
    static Task UntilIn<T1>(int count = 1) => Until(() => Dialog is { } d && Descendants(d).OfType<T1>().Count() >= count, typeof(T1).Name);

    /// <summary>Opens the trip on its detail page, as the dashboard does.</summary>
    static async Task<GroupDetailViewModel> Open()
    {
        await Begin();
        Api.On("GET", $"groups/{OutingId}", Outing());
        // The page also loads settlement suggestions; an empty list answers that request instead
        // of the unprimed 404.
        Api.On("GET", $"settlements/group/{OutingId}/suggestions", Array.Empty<object>());
        await Get<Services.AppNavigator>().PushGroupDetailAsync(OutingId);
        var vm = (GroupDetailViewModel)Current.BindingContext;
        // Waiting for one expense as well as IsLoaded makes sure the Dinner expense from Outing
        // has reached the list before a test picks Expenses[0].
        await Until(() => vm.IsLoaded && !vm.IsBusy && vm.Expenses.Count == 1, "the trip");
        // Requests made while loading are dropped so later Sent and DoesNotContain checks see only
        // the flow under test.
        Api.Requests.Clear();
        return vm;
    }

    [Fact(Timeout = 20000)]
    public async Task Expense_asks_for_its_amount_then_is_deleted()
    {
        var vm = await Open();
        Api.On("POST", $"expenses/{SupperId}/ask-amount", new { });
        // The command keeps running while its dialogs are open, so it is kept as a task and
        // awaited once the last dialog is answered.
        var run = vm.OpenExpenseCommand.ExecuteAsync(vm.Expenses[0]);
        await Choose(T("ask_amount"));
        await Api.Sent("POST", $"expenses/{SupperId}/ask-amount");
        // The payer's name is formatted into the localised confirmation, giving the text to wait
        // for.
        await Until(() => Shows(string.Format(T("ask_amount_sent"), "Bob")), "the request sent");
        await Press(T("ok"));
        await run;

        Api.On("GET", $"expenses/{SupperId}", SupperFull());
        Api.On("DELETE", $"expenses/{SupperId}", new { });
        // The group is reprimed without the expense so the reload after the delete empties the
        // list.
        Api.On("GET", $"groups/{OutingId}", Outing(withDinner: false));
        run = vm.OpenExpenseCommand.ExecuteAsync(vm.Expenses[0]);
        // Choosing delete loads the full expense first, and its details are shown before the
        // confirmation is pressed.
        await Choose(T("delete_expense"));
        await Until(() => Shows("Dinner") && Shows("2"), "the expense's details");
        await Press(T("delete_expense"));
        await run;
        await Api.Sent("DELETE", $"expenses/{SupperId}");
        // Both checks depend on the reload that used the group answer primed without Dinner.
        Assert.Empty(vm.Expenses);
        Assert.False(vm.HasExpenses);
    }

    [Fact(Timeout = 20000)]
    public async Task Dispute_an_expense()
    {
        var vm = await Open();
        Api.On("POST", $"expenses/{SupperId}/disputes", Objection(Guid.NewGuid(), "Dinner", false, withdraw: true));
        var run = vm.OpenExpenseCommand.ExecuteAsync(vm.Expenses[0]);
        await Choose(T("dispute_title"));
        await UntilIn<Editor>();
        // The spaces at both ends are there for the trim checked in the sent message.
        In<Editor>().Text = " It was 20 ";
        await Press(T("dispute_send"));
        var sent = (await Api.Sent("POST", $"expenses/{SupperId}/disputes")).Json;
        // The reason picker is left as it opens, so wrong_amount is what the form sends by
        // default.
        Assert.Equal("wrong_amount", sent.GetProperty("reason").GetString());
        Assert.Equal("It was 20", sent.GetProperty("message").GetString());
        await Until(() => Shows(T("dispute_sent_body")), "the dispute sent");
        await Press(T("ok"));
        await run;
        // Closing the sent notice reloads the group, which this waits for.
        await Api.Sent("GET", $"groups/{OutingId}");
    }

    [Fact(Timeout = 20000)]
    public async Task Disputes_are_withdrawn_rejected_and_accepted()
    {
        var vm = await Open();
        // Four disputes for four outcomes: w is withdrawn by its raiser, r is rejected, x is
        // accepted with the participant removed, and a is accepted plainly.
        Guid w = Guid.NewGuid(), r = Guid.NewGuid(), x = Guid.NewGuid(), a = Guid.NewGuid();
        Api.On("GET", $"groups/{OutingId}/disputes", new[] { Objection(w, "Mine", false, withdraw: true),
            Objection(r, "Reject", true), Objection(x, "Remove", true, remove: true), Objection(a, "Accept", true) });
        Api.On("POST", $"disputes/{w}/withdraw", Objection(w, "Mine", false));
        // The three resolved disputes share the same kind of answer, each under its own resolve
        // route.
        foreach (var id in new[] { r, x, a }) Api.On("POST", $"disputes/{id}/resolve", Objection(id, "Done", false));
        var run = vm.OpenDisputesCommand.ExecuteAsync(null);

        // Rows in the disputes list are picked by the about text given to Objection.
        await Choose("Mine");
        await Press(T("dispute_withdraw"));
        await Api.Sent("POST", $"disputes/{w}/withdraw");
        await Choose("Reject");
        await Press(T("dispute_reject"));
        // Rejecting asks for a note in a second form, which is sent with the second press.
        await UntilIn<InputField>();
        In<InputField>().Text = "Bob ate too";
        await Press(T("dispute_reject"));
        var sent = (await Api.Sent("POST", $"disputes/{r}/resolve")).Json;
        Assert.Equal(("reject", "Bob ate too"), (sent.GetProperty("decision").GetString(), sent.GetProperty("note").GetString()));
        await Choose("Remove");
        // This accept button carries the payer's name, so its text is formatted the same way
        // before it is pressed.
        await Press(string.Format(T("dispute_accept_remove"), "Bob"));
        sent = (await Api.Sent("POST", $"disputes/{x}/resolve")).Json;
        Assert.Equal(("accept", true), (sent.GetProperty("decision").GetString(), sent.GetProperty("removeParticipant").GetBoolean()));
        await Choose("Accept");
        await Press(T("dispute_accept"));
        sent = (await Api.Sent("POST", $"disputes/{a}/resolve")).Json;
        Assert.Equal(("accept", false), (sent.GetProperty("decision").GetString(), sent.GetProperty("removeParticipant").GetBoolean()));
        // A plain accept ends with a notice to edit the expense, and the disputes list stays open
        // until it is cancelled.
        await Until(() => Shows(T("dispute_accepted_edit")), "the edit notice");
        await Press(T("ok"));
        await Press(T("cancel"));
        await run;
        // The list is fetched with only open disputes.
        Assert.Equal("?openOnly=true", (await Api.Sent("GET", $"groups/{OutingId}/disputes")).Query);
        await Api.Sent("GET", $"groups/{OutingId}");
    }

    [Fact(Timeout = 20000)]
    public async Task Guest_link_is_shared_listed_and_revoked()
    {
        var vm = await Open();
        // The link runs 30 days from now, matching the validDays the form sends.
        var link = new GuestLinkDto(Guid.NewGuid(), Bob, "Bob", SupperId, "Dinner", DateTime.UtcNow, DateTime.UtcNow.AddDays(30),
            null, null, null, true, "https://guest.example/abc");
        Api.On("GET", $"expenses/{SupperId}", SupperFull());
        Api.On("POST", $"groups/{OutingId}/guest-links", link);
        var run = vm.OpenExpenseCommand.ExecuteAsync(vm.Expenses[0]);
        await Choose(T("guest_link_share"));
        await Choose("Bob");
        await Press(T("guest_link_create"));
        var sent = (await Api.Sent("POST", $"groups/{OutingId}/guest-links")).Json;
        // The form sends the chosen participant, the expense the menu was opened on, and 30 days.
        Assert.Equal((Bob, SupperId, 30), (sent.GetProperty("participantUserId").GetGuid(), sent.GetProperty("expenseId").GetGuid(), sent.GetProperty("validDays").GetInt32()));
        await Press(T("share"));
        await run;
        // The share stub records what was shared, and the link's URL must be in one of the
        // entries.
        Assert.Contains(PlatformStubs.Share.Shared, s => s.Contains("https://guest.example/abc"));

        Api.On("GET", $"groups/{OutingId}/guest-links", new[] { link });
        Api.On("DELETE", $"guest-links/{link.Id}", new { });
        run = vm.ManageCommand.ExecuteAsync(null);
        await Choose(T("guest_links_title"));
        // Rows in the guest-link list join the participant's name and the expense's description.
        await Choose("Bob · Dinner");
        await Press(T("guest_link_revoke"));
        await Api.Sent("DELETE", $"guest-links/{link.Id}");
        await Press(T("cancel"));
        await run;
        // Closing the list reloads the group.
        await Api.Sent("GET", $"groups/{OutingId}");
    }

    [Fact(Timeout = 20000)]
    public async Task Receipt_is_viewed_and_shared()
    {
        var vm = await Open();
        Api.On("GET", $"expenses/{SupperId}/receipt", "RIFF\0\0\0\0WEBPVP8 ");
        var run = vm.ViewReceiptCommand.ExecuteAsync(vm.Expenses[0]);
        // The viewer is looked for as the top page of the window's modal stack.
        ReceiptViewerPage? Viewer() => TestApp.Window.Page?.Navigation.ModalStack.LastOrDefault() as ReceiptViewerPage;
        // The viewer's round buttons are found by their semantic description, not by any text.
        Button Round(string label) => Descendants(Viewer()!).OfType<Button>().First(b => SemanticProperties.GetDescription(b) == label);
        // Share becomes enabled only once the receipt has been fetched, so this also waits for the
        // download.
        await Until(() => Viewer() is not null && Round(T("receipt_share")).IsEnabled, "the receipt");
        await Api.Sent("GET", $"expenses/{SupperId}/receipt");
        Assert.Contains(Descendants(Viewer()!).OfType<Label>(), l => l.Text == "Dinner");
        Round(T("receipt_share")).SendClicked();
        // The shared file is named after the expense id in N format, which is 32 hex digits with
        // no hyphens.
        await Until(() => PlatformStubs.Share.Shared.Any(p => p.EndsWith($"receipt-{SupperId:N}.webp")), "the shared receipt");
        // Closing the viewer is what ends the command.
        Round(T("viewer_close")).SendClicked();
        await run;
    }

    [Fact(Timeout = 20000)]
    public async Task Activity_is_added_summarised_edited_and_deleted()
    {
        var vm = await Open();
        Api.On("POST", $"groups/{OutingId}/activities", Walk("Picnic"));
        var run = vm.AddActivityCommand.ExecuteAsync(null);
        await UntilIn<InputField>();
        In<InputField>().Text = "Picnic";
        await Press(T("add"));
        var sent = (await Api.Sent("POST", $"groups/{OutingId}/activities")).Json;
        Assert.Equal("Picnic", sent.GetProperty("name").GetString());
        // With no one deselected, the new activity includes every member, Ann then Bob.
        Assert.Equal(new[] { Ann, Bob }, sent.GetProperty("participantIds").EnumerateArray().Select(e => e.GetGuid()));
        // The prompt after adding is declined with later, which ends the command.
        await Press(T("later"));
        await run;

        // Each per-person row balances: Ann paid 30 against a 15 share, giving 15; Bob paid 0
        // against 15, giving -15.
        Api.On("GET", $"groups/{OutingId}/activities/{WalkId}", new ActivitySummaryDto(Walk(), "EUR",
            [new(Ann, "Ann", 30m, 15m, 15m), new(Bob, "Bob", 0m, 15m, -15m)], Outing().RecentExpenses));
        Api.On("PUT", $"groups/{OutingId}/activities/{WalkId}", Walk("Long hike"));
        run = vm.ActivityCommand.ExecuteAsync(vm.Activities[0]);
        await Until(() => Shows(T("activity_per_person")) && Shows("Bob") && Shows("Dinner"), "the summary");
        // Edit and delete sit behind the summary's more-actions menu.
        await Press(T("more_actions"));
        await Choose(T("activity_edit"));
        await UntilIn<InputField>();
        In<InputField>().Text = "Long hike";
        await Press(T("save_changes"));
        Assert.Equal("Long hike", (await Api.Sent("PUT", $"groups/{OutingId}/activities/{WalkId}")).Json.GetProperty("name").GetString());
        await run;

        Api.On("DELETE", $"groups/{OutingId}/activities/{WalkId}", new { });
        run = vm.ActivityCommand.ExecuteAsync(vm.Activities[0]);
        await Press(T("more_actions"));
        await Choose(T("activity_delete"));
        // The second press, with the same label, confirms the delete.
        await Press(T("activity_delete"));
        await run;
        await Api.Sent("DELETE", $"groups/{OutingId}/activities/{WalkId}");
    }

    [Fact(Timeout = 20000)]
    public async Task Report_is_built_from_the_choices_and_opened()
    {
        var vm = await Open();
        Api.On("GET", $"groups/{OutingId}/reports/expenses", "%PDF-1.4 report");
        var run = vm.PrintCommand.ExecuteAsync(null);
        await Choose(T("print_expenses"));
        // The expense report form has six pickers; the test sets three of them and leaves the
        // others as they open.
        await UntilIn<Picker>(6);
        In<Picker>(0).SelectedIndex = 1; // this month
        In<Picker>(2).SelectedIndex = 2; // paid by Bob
        In<Picker>(4).SelectedIndex = 1; // the hike
        await Press(T("print_open"));
        await run;
        // The expected range runs from the first of the current month to the day before the next
        // month's first; for a 30-day month that is day 1 to day 30. The query ends with lang=en,
        // the language from the login fixture.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Assert.Equal($"?from={first:yyyy-MM-dd}&to={first.AddMonths(1).AddDays(-1):yyyy-MM-dd}&payerId={Bob}&activityId={WalkId}&lang=en",
            (await Api.Sent("GET", $"groups/{OutingId}/reports/expenses")).Query);
        // The launcher stub records the path of each file it opened, and the file holds the report
        // body exactly as the server returned it.
        var opened = PlatformStubs.Launcher.Opened.Last();
        Assert.Equal("%PDF-1.4 report", File.ReadAllText(opened));

        run = vm.PrintCommand.ExecuteAsync(null);
        await Choose(T("print_summary"));
        await Press(T("print_open"));
        // The summary report shows a notice that printing is unavailable.
        await Until(() => Shows(T("print_unavailable")), "printing unavailable");
        await Press(T("ok"));
        await Press(T("cancel"));
        await run;
        // The last opened file is still the expense report, so the summary run opened nothing.
        Assert.Equal(opened, PlatformStubs.Launcher.Opened.Last());
    }

    [Fact(Timeout = 20000)]
    public async Task Overview_mail_is_previewed_then_sent_to_the_chosen()
    {
        var vm = await Open();
        Api.On("POST", $"groups/{OutingId}/overview-email/preview", new OverviewEmailPreviewDto("OutingId overview", "<p>Hi</p>"));
        Api.On("POST", $"groups/{OutingId}/overview-email", new SendOverviewEmailResponse(1, 0, [], null));
        var run = vm.MailOverviewCommand.ExecuteAsync(null);
        await Press(T("overview_preview"));
        Assert.Equal(System.Text.Json.JsonValueKind.Null,
            (await Api.Sent("POST", $"groups/{OutingId}/overview-email/preview")).Json.GetProperty("recipientUserIds").ValueKind);
        await Until(() => Shows("OutingId overview"), "the preview");
        await Press(T("overview_back_to_form"));
        await UntilIn<CheckBox>(2);
        // The second checkbox is Bob, so only Ann stays ticked.
        In<CheckBox>(1).IsChecked = false; // Bob
        await Press(T("overview_send"));
        Assert.Equal(new[] { Ann }, (await Api.Sent("POST", $"groups/{OutingId}/overview-email")).Json.GetProperty("recipientUserIds").EnumerateArray().Select(e => e.GetGuid()));
        // The sent count in the notice comes from the first field of the send response, 1 here.
        await Until(() => Shows(string.Format(T("overview_sent_body"), 1)), "the mail sent");
        await Press(T("ok"));
        await run;

        // Each failing status has its own message: 429 for too many sends and 503 for mail that is
        // not set up.
        foreach (var (status, key) in new[] { (429, "overview_too_many"), (503, "overview_mail_not_configured") })
        {
            // Repriming with a status replaces the earlier 200 answer for the same route.
            Api.On("POST", $"groups/{OutingId}/overview-email", new { message = "busy" }, status);
            run = vm.MailOverviewCommand.ExecuteAsync(null);
            await Press(T("overview_send"));
            await Until(() => Shows(T(key)), key);
            await Press(T("ok"));
            await run;
        }
    }

    [Fact(Timeout = 20000)]
    public async Task Forms_refuse_an_unexplained_dispute_and_a_nameless_activity()
    {
        var vm = await Open();
        var run = vm.OpenExpenseCommand.ExecuteAsync(vm.Expenses[0]);
        await Choose(T("dispute_title"));
        await UntilIn<Picker>();
        // The fourth reason, other, needs a message, and the editor is left empty.
        In<Picker>().SelectedIndex = 3; // other, without a message
        await Press(T("dispute_send"));
        await Until(() => Shows(T("dispute_explain_other")), "the explanation asked for");
        await Press(T("cancel"));
        await run;

        run = vm.AddActivityCommand.ExecuteAsync(null);
        await Press(T("add"));
        await Until(() => In<InputField>().ErrorText == T("field_required"), "the name required");
        await Press(T("cancel"));
        await run;
        // Requests were cleared in Open, so this shows that neither refused form sent any POST.
        Assert.DoesNotContain(Api.Requests, q => q.Method == "POST");
    }
}
