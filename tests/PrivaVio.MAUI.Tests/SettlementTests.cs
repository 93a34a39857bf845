/*
 * Tests the settlements page of one group against the stubbed API: suggested payments, recording
 * them from either side, the payment history, and its actions. Fixtures.Settle describes a
 * three-member group in which the signed-in user pays, another member receives, and a managed
 * member is handled by the signed-in user. OpenSettlements arms the group, suggestions and history
 * responses, pushes the page, and waits until the view model has loaded. Each action re-arms the
 * responses the page reloads afterwards, because the assertions read the reloaded rows.
 */
using Microsoft.Maui.Controls;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Views;
using PrivaVio.Stubs;
using static PrivaVio.MAUI.Tests.TestApp;
using S = PrivaVio.MAUI.Tests.Fixtures.Settle;

namespace PrivaVio.MAUI.Tests;

public static partial class Fixtures
{
    public static class Settle
    {
        /// <summary>
        /// Fixed ids for this group and for its managed member.
        /// </summary>
        public static readonly Guid Trip = Guid.Parse("00000000-0000-0000-0000-0000000009c3"), Cleo = Guid.Parse("00000000-0000-0000-0000-0000000000c3");
        /// <summary>
        /// The default id of the history payment. Its confirm, reject, update and delete routes are
        /// built from it.
        /// </summary>
        public static readonly Guid Paid = Guid.Parse("00000000-0000-0000-0000-00000000090d");

        /// <summary>
        /// Three members. The last has no email and is managed by the signed-in user, which
        /// produces the on-behalf wording.
        /// </summary>
        public static GroupDetailDto TripGroup() => new(Trip, "Trip", null, "EUR", DateTime.UtcNow, false, "CODE", "Member",
            [new(Ann, "Ann", "ann@example.com", "Member"), new(Bob, "Bob", "bob@example.com", "Member"),
             new(Cleo, "Cleo", "", "Member", IsManaged: true, CanManage: true)], [], []);

        /// <summary>
        /// A payment from Bob to Ann, reported by Bob, for 30 EUR unless another amount or id is
        /// given.
        /// </summary>
        public static SettlementDto Payment(string status, DateTime date, Guid? id = null, decimal amount = 30m) =>
            new(id ?? Paid, Bob, "Bob", Ann, "Ann", amount, "EUR", date, status, CreatedByUserId: Bob, CreatedByUserName: "Bob");

        /// <summary>The settlements page of Trip, loaded with these suggestions and payments.</summary>
        public static async Task<SettlementsViewModel> OpenSettlements(SettlementSuggestionDto[] suggestions, params SettlementDto[] history)
        {
            // All three responses the page loads are armed before the push.
            TestApp.Api.On("GET", $"groups/{Trip}", TripGroup());
            TestApp.Api.On("GET", $"settlements/group/{Trip}/suggestions", suggestions);
            TestApp.Api.On("GET", $"settlements/group/{Trip}", history);
            await Get<Services.AppNavigator>().PushSettlementsAsync(Trip.ToString());
            // IsLoaded ensures that both suggestions and history are in place before the view
            // model is returned.
            await Until(() => Current is SettlementsPage { BindingContext: SettlementsViewModel { IsLoaded: true } }, "the settlements page");
            return (SettlementsViewModel)Current.BindingContext;
        }
    }
}

public class SettlementTests
{
    /// <summary>
    /// The signed-in user owes Bob 25.50, so this row is worded from the payer's side.
    /// </summary>
    static readonly SettlementSuggestionDto AnnPaysBob = new(Fixtures.Ann, "Ann", Fixtures.Bob, "Bob", 25.5m);
    /// <summary>
    /// A debt between two other members in which the receiver is managed, so the signed-in user
    /// records it.
    /// </summary>
    static readonly SettlementSuggestionDto BobPaysCleo = new(Fixtures.Bob, "Bob", S.Cleo, "Cleo", 10m);

    /// <summary>
    /// The first input field of the open dialog, which holds the amount or the reason.
    /// </summary>
    static InputField Field() => Descendants(Dialog!).OfType<InputField>().First();

    [Fact]
    public async Task Pay_and_mark_received_record_payments_and_reload_the_page()
    {
        await Begin();
        var vm = await S.OpenSettlements([AnnPaysBob, BobPaysCleo]);
        // Each suggestion becomes a sentence from the signed-in user's point of view, with an
        // on-behalf note for the managed member.
        Assert.Equal(["You pay Bob", "Bob pays Cleo · you handle this for Cleo"], vm.Suggestions.Select(r => r.Sentence));
        Api.On("GET", $"settlements/group/{S.Trip}/payee/{Fixtures.Bob}",
            new PayeeDetailsDto(Fixtures.Bob, "Bob", "DE89370400440532013000", "Robert B", PaymentLink: "https://paypal.me/bob"));
        Api.On("POST", "settlements", new { });

        // Payer side: the payee's account, copy buttons, the SEPA QR and the pay link.
        var run = vm.RecordSuggestionCommand.ExecuteAsync(vm.Suggestions[0]);
        await Press("Copy all details");
        // The copied details use the payee's holder name, the IBAN in groups of four, and an
        // amount with two decimals: 25.5 becomes 25.50 EUR.
        await Until(() => PlatformStubs.Clipboard.GetTextAsync().Result == "Name: Robert B\nIBAN: DE89 3704 0044 0532 0130 00\nAmount: 25.50 EUR", "the copied details");
        // A QR image built from a stream is present in the dialog.
        Assert.Contains(Descendants(Dialog!).OfType<Image>(), i => i.Source is StreamImageSource);
        await Press("Save QR code");
        // Saving the QR shares a file named after the payee.
        await Until(() => PlatformStubs.Share.Shared.Any(f => f.EndsWith("PrivaVio-Bob.png")), "the shared SEPA QR");
        await Press("Pay with PayPal");
        Assert.Contains("https://paypal.me/bob", PlatformStubs.Launcher.Opened);
        // After recording, the page reloads, and only the other suggestion should be left.
        Api.On("GET", $"settlements/group/{S.Trip}/suggestions", new[] { BobPaysCleo });
        await Press("I paid");
        var sent = (await Api.Sent("POST", "settlements")).Json;
        // The recorded payment carries the group, both parties, the suggested amount and the
        // transfer method.
        Assert.Equal((S.Trip, Fixtures.Ann, Fixtures.Bob, 25.5m, "transfer"), (sent.GetProperty("groupId").GetGuid(),
            sent.GetProperty("fromUserId").GetGuid(), sent.GetProperty("toUserId").GetGuid(), sent.GetProperty("amount").GetDecimal(), sent.GetProperty("paymentMethod").GetString()));
        await Press("OK");
        await run;
        Assert.Single(vm.Suggestions);
        Api.Requests.Clear();

        // Receiver side, for a managed member: the payment request to share, then mark it received.
        run = vm.RecordSuggestionCommand.ExecuteAsync(vm.Suggestions[0]);
        // For the managed receiver, the dialog says it records on that member's behalf.
        await Until(() => Dialog != null && Descendants(Dialog).OfType<Label>().Any(l => l.Text == "You're recording this on behalf of Cleo."), "the on-behalf hint");
        await Press("Share");
        // The request text names the payer, the amount in euros with a non-breaking space, the
        // group and the receiver.
        await Until(() => PlatformStubs.Share.Shared.Any(s => s.StartsWith("Hi Bob, please pay €\u00A010.00 for Trip to Cleo.")), "the payment request");
        Api.On("GET", $"settlements/group/{S.Trip}/suggestions", Array.Empty<SettlementSuggestionDto>());
        await Press("Mark as received");
        sent = (await Api.Sent("POST", "settlements")).Json;
        Assert.Equal((Fixtures.Bob, S.Cleo, 10m), (sent.GetProperty("fromUserId").GetGuid(), sent.GetProperty("toUserId").GetGuid(), sent.GetProperty("amount").GetDecimal()));
        await Press("OK");
        await run;
        // With no suggestions left after the reload, the group reads as settled.
        Assert.True(vm.IsSettled);

        // A load that fails does not read as settled up.
        Api.On("GET", $"settlements/group/{S.Trip}/suggestions", new { message = "Down" }, 500);
        await vm.LoadCommand.ExecuteAsync(null);
        // A failed suggestions load must not count as zero suggestions.
        Assert.False(vm.IsSettled);
    }

    [Fact]
    public async Task An_amount_that_does_not_parse_is_refused_on_the_form()
    {
        await Begin();
        var vm = await S.OpenSettlements([BobPaysCleo]);
        var run = vm.RecordSuggestionCommand.ExecuteAsync(vm.Suggestions[0]);
        await Until(() => Dialog != null, "the payment dialog");
        Field().Text = "abc";
        await Press("Mark as received");
        // Text that does not parse as an amount is refused on the field, as a non-positive amount
        // would be.
        Assert.Equal("Enter an amount greater than zero.", Field().ErrorText);
        await Press("Cancel");
        // ContinueWith checks for a POST after the command ends, however it ends.
        Assert.False(await run.ContinueWith(_ => Api.Requests.Any(r => r.Method == "POST" && r.Path == "settlements")));
    }

    [Fact]
    public async Task History_payments_are_confirmed_rejected_changed_undone_filtered_shared_and_printed()
    {
        await Begin();
        var now = DateTime.UtcNow;
        // History holds a recent payment from Bob to Ann and a confirmed 12 EUR payment from Cleo
        // to Bob two years ago.
        var vm = await S.OpenSettlements([AnnPaysBob], S.Payment("reported", now),
            S.Payment("confirmed", now.AddYears(-2), Guid.NewGuid(), 12m) with { FromUserId = S.Cleo, FromUserName = "Cleo", ToUserId = Fixtures.Bob, ToUserName = "Bob" });
        // The signed-in user is the receiver of the reported payment, so the row asks for
        // confirmation.
        Assert.Equal("Please confirm that you received it", vm.History[0].StatusText);
        var path = $"settlements/{S.Paid}";

        // Filter by person, then by period.
        vm.SelectedPersonIndex = vm.PersonOptions.IndexOf("Cleo");
        // Filtering on Cleo leaves the older payment, and the summary counts it and totals €12.00.
        Assert.Equal(("Cleo paid Bob", "1 payments · €\u00A012.00"), (Assert.Single(vm.History).Title, vm.HistorySummary));
        (vm.SelectedPersonIndex, vm.SelectedPeriodIndex) = (0, 1);
        // Back to every person, with a period that leaves out the two-year-old payment.
        Assert.Equal("Bob paid Ann", Assert.Single(vm.History).Title);

        // Share the status, print the payments report.
        var share = vm.ShareStatusCommand.ExecuteAsync(null);
        await Press("Share");
        await Press("Done");
        await share;
        // The shared status lists the open suggestion and a link to the group's balances.
        Assert.Contains($"Settling up in Trip:\n• Ann pays Bob €\u00A025.50\nSee the details in PrivaVio:\nhttps://app.example/app/#/g/{S.Trip}/balances", PlatformStubs.Share.Shared);
        Api.On("GET", $"groups/{S.Trip}/reports/payments", "%PDF-1.4");
        var print = vm.PrintCommand.ExecuteAsync(null);
        await Press("Open");
        await print;
        // The report is requested in the current language.
        Assert.Equal("?lang=en", (await Api.Sent("GET", $"groups/{S.Trip}/reports/payments")).Query);
        // The downloaded report is saved as a PDF file and opened.
        Assert.EndsWith(".pdf", PlatformStubs.Launcher.Opened.Last());

        // Confirm: the row loses its "please confirm" once the server has it confirmed.
        Api.On("POST", path + "/confirm", S.Payment("confirmed", now));
        Api.On("GET", $"settlements/group/{S.Trip}", new[] { S.Payment("confirmed", now) });
        var run = vm.OpenHistoryCommand.ExecuteAsync(vm.History[0]);
        await Choose("Confirm receipt");
        await run;
        // Confirming posts an empty JSON object.
        Assert.Equal("{}", (await Api.Sent("POST", path + "/confirm")).Body);
        // The reloaded row is confirmed and no longer carries a status line.
        Assert.False(vm.History[0].HasStatus);

        // Reject with a reason (offered again for a reported payment).
        Api.On("GET", $"settlements/group/{S.Trip}", new[] { S.Payment("reported", now) });
        // Reloaded as reported, so the reject option is offered again.
        await vm.LoadCommand.ExecuteAsync(null);
        Api.On("POST", path + "/reject", S.Payment("rejected", now));
        Api.On("GET", $"settlements/group/{S.Trip}", new[] { S.Payment("rejected", now) with { RejectReason = "Not on my account" } });
        run = vm.OpenHistoryCommand.ExecuteAsync(vm.History[0]);
        await Choose("Not received");
        await Until(() => Dialog != null && Descendants(Dialog).OfType<InputField>().Any(), "the reason prompt");
        Field().Text = "Not on my account";
        await Press("Not received");
        await run;
        Assert.Equal("Not on my account", (await Api.Sent("POST", path + "/reject")).Json.GetProperty("reason").GetString());
        // The reloaded row shows the rejection together with its reason.
        Assert.Equal("Not received: Not on my account", vm.History[0].StatusText);

        // Change the amount.
        Api.On("PUT", path, S.Payment("reported", now, amount: 28m));
        Api.On("GET", $"settlements/group/{S.Trip}", new[] { S.Payment("reported", now, amount: 28m) });
        run = vm.OpenHistoryCommand.ExecuteAsync(vm.History[0]);
        await Choose("Report again");
        await Until(() => Dialog != null && Descendants(Dialog).OfType<InputField>().Any(), "the amount prompt");
        // The amount prompt starts from the current amount with two decimals.
        Assert.Equal("30.00", Field().Text);
        // The comma is read as a decimal separator, and the amount is sent as 28, as the assertion
        // below expects.
        Field().Text = "28,004";
        await Press("Save");
        await run;
        Assert.Equal(28m, (await Api.Sent("PUT", path)).Json.GetProperty("amount").GetDecimal());
        Assert.Equal("€\u00A028.00", vm.History[0].AmountText);

        // Undo.
        Api.On("DELETE", path, new { });
        Api.On("GET", $"settlements/group/{S.Trip}", Array.Empty<SettlementDto>());
        run = vm.OpenHistoryCommand.ExecuteAsync(vm.History[0]);
        await Choose("Undo payment");
        // Undo asks for confirmation in its own dialog before the delete is sent.
        await Press("Undo payment");
        await run;
        await Api.Sent("DELETE", path);
        // The reload returns no payments, so the history section is empty.
        Assert.False(vm.HasHistory);
    }
}
