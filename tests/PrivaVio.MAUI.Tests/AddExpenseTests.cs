/*
 * Drives the add-expense form end to end through its view model against a stubbed API and platform
 * stubs, then reads the JSON the form sent. Each test opens the page through the app navigator and
 * waits for the group's two members. It then fills fields as a user would, runs the save command,
 * and checks the request and the return to the dashboard. Fixtures.AddExp supplies the group and
 * the stored expense the stubs reply with.
 */
using System.Text.Json;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Services;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Views;
using PrivaVio.Stubs;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public class AddExpenseTests
{
    /// <summary>Opens the form as every caller does and waits for the group's members.</summary>
    static async Task<AddExpenseViewModel> Open(Guid? expense = null)
    {
        // Stubs are registered before navigation so the page's first load finds them; the wait
        // covers that async load, after which Members holds Ann and Bob.
        await Begin();
        Api.On("GET", $"groups/{Fixtures.AddExp.Flat}", Fixtures.AddExp.Group());
        if (expense is { } id) Api.On("GET", $"expenses/{id}", Fixtures.AddExp.Museum(id));
        await Get<AppNavigator>().PushAddExpenseAsync(Fixtures.AddExp.Flat.ToString(), expense?.ToString());
        var vm = (AddExpenseViewModel)Assert.IsType<AddExpensePage>(Current).BindingContext;
        await Until(() => vm.Members.Count == 2 && vm.IsNotBusy, "the form loaded");
        return vm;
    }

    /// <summary>
    /// Formats through the app's localization so expected share texts match the culture in use.
    /// </summary>
    static string Money(decimal amount) => Get<ILocalizationService>().FormatMoney(amount, "EUR");

    static JsonElement Part(JsonElement body, int i) => body.GetProperty("participants")[i];

    [Fact]
    public async Task New_expense_split_equally_is_posted_with_its_receipt()
    {
        var vm = await Open();
        Api.On("POST", "expenses", new { });
        var photo = Path.Combine(Path.GetTempPath(), "i5-receipt.png");
        // Writes a small file with an image header for the stubbed picker to hand back.
        await File.WriteAllBytesAsync(photo, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3]);
        PlatformStubs.MediaPicker.NextPhoto = photo;
        await vm.PickReceiptCommand.ExecuteAsync(null);
        Assert.NotNull(vm.ReceiptPath);
        vm.Description = " Dinner ";
        // A comma decimal is accepted: 30,50 is read as 30.50 and shown as two equal shares of
        // 15.25 before saving.
        vm.AmountText = "30,50";
        Assert.Equal([Money(15.25m), Money(15.25m)], vm.Members.Select(m => m.EqualShareText));
        await vm.SaveCommand.ExecuteAsync(null);

        var sent = (await Api.Sent("POST", "expenses")).Json;
        // Leading and trailing spaces in the description are trimmed before sending.
        Assert.Equal("Dinner", sent.GetProperty("description").GetString());
        Assert.Equal(30.5m, sent.GetProperty("amount").GetDecimal());
        Assert.Equal(Fixtures.AddExp.Flat, sent.GetProperty("groupId").GetGuid());
        Assert.Equal(Fixtures.Ann, sent.GetProperty("paidByUserId").GetGuid());
        Assert.Equal("EUR", sent.GetProperty("currency").GetString());
        Assert.Equal([Fixtures.Ann, Fixtures.Bob], sent.GetProperty("participants").EnumerateArray().Select(p => p.GetProperty("userId").GetGuid()));
        Assert.All(sent.GetProperty("participants").EnumerateArray(), p =>
        {
            // An equal split sends both customShare and weight as JSON null.
            Assert.Equal(JsonValueKind.Null, p.GetProperty("customShare").ValueKind);
            Assert.Equal(JsonValueKind.Null, p.GetProperty("weight").ValueKind);
        });
        // The receipt goes up in a separate PUT keyed by the clientId that was sent in the POST.
        await Api.Sent("PUT", $"expenses/{sent.GetProperty("clientId").GetGuid()}/receipt");
        await Until(() => Current is DashboardPage, "back on the dashboard");
    }

    [Fact]
    public async Task Custom_shares_are_sent_per_participant()
    {
        var vm = await Open();
        Api.On("POST", "expenses", new { });
        vm.Description = "Taxi";
        vm.AmountText = "30";
        // Mode 2 sends custom shares, as the customShare fields below show; 20 + 10 matches the 30
        // total.
        vm.SplitMode = 2;
        vm.Members[0].ShareText = "20";
        vm.Members[1].ShareText = "10";
        await vm.SaveCommand.ExecuteAsync(null);

        var sent = (await Api.Sent("POST", "expenses")).Json;
        Assert.Equal(20m, Part(sent, 0).GetProperty("customShare").GetDecimal());
        Assert.Equal(10m, Part(sent, 1).GetProperty("customShare").GetDecimal());
        await Until(() => Current is DashboardPage, "back on the dashboard");
    }

    [Fact]
    public async Task Editing_sends_the_update_with_weights()
    {
        var expense = Guid.NewGuid();
        var vm = await Open(expense);
        Assert.Equal("Museum", vm.Description);
        // Loading an existing expense fills the fields from the stored DTO, including Bob as
        // payer.
        Assert.Equal(Fixtures.Bob, vm.Payer!.UserId);
        Api.On("PUT", $"expenses/{expense}", Fixtures.AddExp.Museum(expense));
        vm.AmountText = "40";
        // Mode 1 splits by weight: Ann keeps 1 and Bob gets 3, so 40 splits into 10 and 30, and
        // the share texts update before saving.
        vm.SplitMode = 1;
        vm.Members[1].WeightText = "3";
        Assert.Equal([Money(10m), Money(30m)], vm.Members.Select(m => m.EqualShareText));
        await vm.SaveCommand.ExecuteAsync(null);

        var sent = (await Api.Sent("PUT", $"expenses/{expense}")).Json;
        Assert.Equal("Museum", sent.GetProperty("description").GetString());
        Assert.Equal(40m, sent.GetProperty("amount").GetDecimal());
        Assert.Equal(Fixtures.Bob, sent.GetProperty("paidByUserId").GetGuid());
        Assert.Equal(1m, Part(sent, 0).GetProperty("weight").GetDecimal());
        Assert.Equal(3m, Part(sent, 1).GetProperty("weight").GetDecimal());
        // Editing sends a PUT on the expense and no POST that would create a new one.
        Assert.DoesNotContain(Api.Requests, r => r.Path == "expenses" && r.Method == "POST");
        await Until(() => Current is DashboardPage, "back on the dashboard");
    }

    [Fact]
    public async Task A_repeat_preset_creates_a_recurring_cost()
    {
        // The static preset is read when the form opens and then cleared, so it does not carry
        // over to the next form.
        AddExpenseViewModel.NextRepeatPreset = "monthly";
        var vm = await Open();
        Assert.Null(AddExpenseViewModel.NextRepeatPreset);
        Api.On("POST", $"groups/{Fixtures.AddExp.Flat}/recurring", new { });
        vm.Description = "Rent";
        vm.AmountText = "800";
        await vm.SaveCommand.ExecuteAsync(null);

        var sent = (await Api.Sent("POST", $"groups/{Fixtures.AddExp.Flat}/recurring")).Json;
        Assert.Equal("expense", sent.GetProperty("kind").GetString());
        Assert.Equal("monthly", sent.GetProperty("frequency").GetString());
        // Monthly with interval 1; the expense payload is nested under expense, and nothing is
        // posted to expenses.
        Assert.Equal(1, sent.GetProperty("interval").GetInt32());
        Assert.Equal("Rent", sent.GetProperty("expense").GetProperty("description").GetString());
        Assert.Equal(800m, sent.GetProperty("expense").GetProperty("amount").GetDecimal());
        Assert.DoesNotContain(Api.Requests, r => r.Path == "expenses");
        await Until(() => Current is DashboardPage, "back on the dashboard");
    }

    [Fact]
    public async Task Blank_amount_and_shares_that_do_not_add_up_are_refused_on_the_form()
    {
        var vm = await Open();
        var loc = Get<ILocalizationService>();
        vm.Description = "Lunch";
        await vm.SaveCommand.ExecuteAsync(null);
        // A blank amount stops at the form with the localized amount_invalid text.
        Assert.Equal(loc.T("amount_invalid"), vm.AmountError);

        vm.AmountText = "30";
        vm.SplitMode = 2;
        vm.Members[0].ShareText = "20";
        vm.Members[1].ShareText = "5";
        await vm.SaveCommand.ExecuteAsync(null);
        // The amount error becomes an empty string once the amount parses; 20 + 5 = 25 falls short
        // of 30, and the form shows the same message as the core validator.
        Assert.Equal("", vm.AmountError);
        Assert.Equal("Custom shares must add up to the expense amount.", vm.FormError);
        // Nothing is posted, and the page stays open.
        Assert.DoesNotContain(Api.Requests, r => r.Method == "POST");
        Assert.IsType<AddExpensePage>(Current);
    }
}

public static partial class Fixtures
{
    public static class AddExp
    {
        /// <summary>
        /// A fixed id, so request paths built from it match between the stubs and the assertions.
        /// </summary>
        public static readonly Guid Flat = Guid.Parse("00000000-0000-0000-0000-0000000005e1");

        public static GroupDetailDto Group() => new(Flat, "Flat", null, "EUR", DateTime.UtcNow, false, "CODE", "Owner",
            [new(Ann, "Ann", "ann@example.com", "Owner"), new(Bob, "Bob", "bob@example.com", "Member")], [], []);

        /// <summary>
        /// A stored 24 EUR expense paid by Bob and split 12 and 12 between Ann and Bob, used for
        /// both the GET and the PUT reply.
        /// </summary>
        public static ExpenseDto Museum(Guid id) => new(id, Flat, "Museum", 24m, "EUR", Bob, "Bob", Ann,
            new DateTime(2026, 7, 1, 12, 0, 0, DateTimeKind.Utc), DateTime.UtcNow, null, null, null,
            [new(Ann, "Ann", 12m), new(Bob, "Bob", 12m)]);
    }
}
