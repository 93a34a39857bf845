/*
 * Checks ReportBuilder against one ReportSource built in the constructor. The source has three
 * members (one inactive), three expenses of which the hotel is pending with an estimate, two
 * settlements (one rejected), fixed balances and two suggested transfers. Each test builds with a
 * different ReportRequest and asserts on totals, people, lines, payments and transfers. xUnit
 * makes a new instance per test, so a test that mutates the group leaves others unchanged. The
 * last tests check ReportTexts formatting and ReportKinds.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;
using PrivaVio.Core.Reports;
using PrivaVio.Core.Services;
using static PrivaVio.Core.Tests.Fixtures;

namespace PrivaVio.Core.Tests;

public class ReportTests
{
    /// <summary>
    /// English texts shared by every test.
    /// </summary>
    static readonly ReportTexts En = ReportTexts.For("en");
    readonly User ann = User("Ann", iban: "BE68539007547034"), bob = User("Bob"), cid = User("Cid");
    readonly Activity museum = new() { Id = Guid.NewGuid(), Name = "Museum", Notes = "Bring ID" };
    readonly ReportSource src;

    public ReportTests()
    {
        // The holder name becomes the name in Ann's EPC payload, and Bob's payment link is used
        // for transfers to Bob.
        ann.IbanHolderName = "A. Smith";
        bob.PaymentLink = "https://paypal.me/bob";
        var group = Group("Trip", Member(ann, GroupRole.Owner), Member(bob), Member(cid, active: false));
        // Dinner splits 90 into 30 each for three people. Taxi splits 30 into 15 each for two and
        // belongs to the museum activity. Hotel has amount 0 and is pending with a 40 estimate.
        var dinner = Expense(ann, 90m, new DateTime(2026, 3, 10), ann, bob, cid);
        dinner.Description = "Dinner";
        dinner.ExpenseCategory = new ExpenseCategory { Name = "Food" };
        var taxi = Expense(bob, 30m, new DateTime(2026, 3, 12), ann, bob);
        taxi.Description = "Taxi";
        taxi.ActivityId = museum.Id;
        var hotel = Expense(ann, 0m, new DateTime(2026, 3, 11), ann, bob);
        (hotel.Description, hotel.IsAmountPending, hotel.EstimatedAmount) = ("Hotel", true, 40m);
        // Ann: paid 90, share 30 + 15 = 45, received 20, so 90 − 45 − 20 = 25. Cid owes 30, split
        // into the 25 and 5 suggestions.
        src = new ReportSource
        {
            Group = group, Expenses = [dinner, taxi, hotel], Activities = [museum],
            Settlements =
            [
                new() { FromUserId = bob.Id, ToUserId = ann.Id, Amount = 20m, Status = "confirmed", SettlementDate = new DateTime(2026, 3, 13) },
                new() { FromUserId = cid.Id, ToUserId = ann.Id, Amount = 50m, Status = "rejected", SettlementDate = new DateTime(2026, 3, 14) },
            ],
            // paid − share + sent − received, and the transfers that settle it.
            Balances = new Dictionary<Guid, decimal> { [ann.Id] = 25m, [bob.Id] = 5m, [cid.Id] = -30m },
            Suggestions = [new(cid.Id, "Cid", ann.Id, "Ann", 25m), new(cid.Id, "Cid", bob.Id, "Bob", 5m)],
            RequesterId = ann.Id, RequesterName = "Ann",
        };
    }

    [Fact]
    public void Summary_report_totals_people_lines_and_transfers()
    {
        // An empty request gives a summary over all time.
        var r = ReportBuilder.Build(src, new ReportRequest(), En);

        Equal(("summary", "Trip", "EUR", "Ann"), (r.Kind, r.GroupName, r.Currency, r.GeneratedBy));
        // 120 = 90 + 30. The pending hotel is in neither the total nor the count. The open amount
        // of 30 matches the one negative balance.
        Equal((120m, 120m, 2, 30m), (r.TotalSpent, r.GroupTotalSpent, r.ExpenseCount, r.OpenAmount));
        Equal([new ReportPending(new DateTime(2026, 3, 11), "Hotel", "Ann", 40m)], r.Pending);
        // The values run paid, share, sent, received, balance. Cid is inactive and carries the
        // "left" status.
        Equal([
            new ReportPerson(ann.Id, "Ann", 90m, 45m, 0m, 20m, 25m),
            new ReportPerson(bob.Id, "Bob", 30m, 45m, 20m, 0m, 5m),
            new ReportPerson(cid.Id, "Cid", 0m, 30m, 0m, 0m, -30m, false, "left")], r.People);
        // The last value is the percentage of the total: 90 / 120 = 75 and 30 / 120 = 25.
        Equal([new ReportLine("Food", 1, 90m, 75m), new ReportLine("No category", 1, 30m, 25m)], r.Categories);
        Equal([new ReportLine("Museum", 1, 30m, 25m)], r.Activities);
        Equal((new DateTime(2026, 3, 1), 2, 120m), (r.Months.Single().Month, r.Months[0].Count, r.Months[0].Amount));
        // Newest first: Taxi (12th) before Dinner (10th). The pending hotel is not listed.
        Equal(["Taxi", "Dinner"], r.Expenses.Select(e => e.Description));
        Equal(("Museum", "Bob", true), (r.Expenses[0].Activity, r.Expenses[0].PaidBy, r.Expenses[0].EqualSplit));
        Equal(["Ann", "Bob"], r.Expenses[0].Participants);
        // The rejected settlement is still listed, with its status, newest first.
        Equal([("Cid", "Ann", 50m, "rejected"), ("Bob", "Ann", 20m, "confirmed")], r.Payments.Select(p => (p.FromName, p.ToName, p.Amount, p.Status)));
        Empty(r.Filters);

        // The transfer to Ann carries the spaced IBAN, the holder name, the reference "PrivaVio -
        // Trip" and an EPC payload for 25.00. The one to Bob carries his payment link with the
        // amount appended instead.
        Equal(new ReportTransfer(cid.Id, "Cid", ann.Id, "Ann", 25m, "BE68 5390 0754 7034", "A. Smith", "PrivaVio - Trip",
            "BCD\n002\n1\nSCT\n\nA. Smith\nBE68539007547034\nEUR25.00\n\n\nPrivaVio - Trip"), r.Transfers[0]);
        Equal(new ReportTransfer(cid.Id, "Cid", bob.Id, "Bob", 5m, PaymentUrl: "https://paypal.me/bob/5.00EUR"), r.Transfers[1]);
    }

    [Fact]
    public void Personal_report_is_about_one_person()
    {
        // The result reports IncludeExpenses true even though the request asked for false. Bob's
        // shares are 15 of the taxi and 30 of the dinner, and only transfers to him and payments
        // from him remain.
        var r = ReportBuilder.Build(src, new ReportRequest { Kind = ReportKinds.Personal, PersonId = bob.Id, IncludeExpenses = false }, En);
        Equal(("Bob", bob.Id, true), (r.SubjectName, r.SubjectId, r.IncludeExpenses));
        Equal([15m, 30m], r.Expenses.Select(e => e.SubjectShare!.Value));
        Equal([bob.Id], r.Transfers.Select(t => t.ToUserId));
        Equal(["Bob"], r.Payments.Select(p => p.FromName));
    }

    [Fact]
    public void Filters_narrow_the_report_and_are_described()
    {
        // An unknown kind falls back to summary, and From after To is swapped into order.
        // No-category plus payer Bob leaves only the taxi, so the pending hotel paid by Ann drops
        // out. Both settlements fall in 11–31 March.
        var r = ReportBuilder.Build(src, new ReportRequest { Kind = "weird", CategoryId = "uncategorized", PayerId = bob.Id,
            From = new DateTime(2026, 3, 31), To = new DateTime(2026, 3, 11) }, En);
        Equal(("summary", 30m, 1), (r.Kind, r.TotalSpent, r.ExpenseCount));
        Equal(["Category: No category", "Paid by: Bob"], r.Filters);
        Equal((new DateTime(2026, 3, 11), new DateTime(2026, 3, 31)), (r.From!.Value, r.To!.Value));
        Equal([14, 13], r.Payments.Select(p => p.Date.Day));
        Empty(r.Pending);
    }

    [Fact]
    public void Activity_report_lists_only_those_who_took_part()
    {
        // Subject name and notes come from the activity. Only the taxi counts, so only its two
        // sharers are listed and no per-activity lines appear.
        var r = ReportBuilder.Build(src, new ReportRequest { Kind = ReportKinds.Activity, ActivityId = museum.Id }, En);
        Equal(("Museum", "Bring ID", 30m), (r.SubjectName, r.Notes, r.TotalSpent));
        Equal(["Ann", "Bob"], r.People.Select(p => p.Name));
        Empty(r.Activities);
    }

    [Fact]
    public void Pocket_money_payments_are_labelled()
    {
        var allowance = new Allowance { GroupId = src.Group.Id, ChildUserId = cid.Id, CreatedByUserId = ann.Id };
        // One giver each: allowance with note "week 1" on the 15th, extra on the 16th, deduction
        // on the 14th, listed newest first.
        var rows = PocketMoneyRules.Booking(allowance, [ann.Id], "allowance", 5m, new DateTime(2026, 3, 15), "EUR", "week 1", null, DateTime.UtcNow)
            .Concat(PocketMoneyRules.Booking(allowance, [ann.Id], "extra", 2m, new DateTime(2026, 3, 16), "EUR", null, null, DateTime.UtcNow))
            .Concat(PocketMoneyRules.Booking(allowance, [ann.Id], "deduction", 1m, new DateTime(2026, 3, 14), "EUR", null, null, DateTime.UtcNow));
        var r = ReportBuilder.Build(new ReportSource { Group = src.Group, Expenses = [], Settlements = [.. rows],
            Balances = src.Balances, Suggestions = [], RequesterId = ann.Id, RequesterName = "Ann" }, new ReportRequest { Kind = ReportKinds.Payments }, En);
        Equal(["Extra pocket money", "Pocket money · week 1", "Deducted from pocket money"], r.Payments.Select(p => p.Note));
        // The deduction row runs from giver to child, yet all three show the child as payer.
        All(r.Payments, p => Equal(("Cid", "Ann"), (p.FromName, p.ToName)));
    }

    [Fact]
    public void Transfer_to_managed_person_pays_the_manager()
    {
        // The kid is managed by Ann with PayViaManager set. Paying the kid shows Ann's IBAN and
        // holder name, with the kid's name added to the reference. With the currency set to USD
        // the transfer has no EPC payload.
        var kid = User("Kid", managed: true);
        var kidMember = Member(kid);
        (kidMember.ManagedByUserId, kidMember.PayViaManager) = (ann.Id, true);
        src.Group.Members.Add(kidMember);
        src.Group.Currency = "USD";
        var t = ReportBuilder.Transfer(src, new SettlementSuggestionDto(bob.Id, "Bob", kid.Id, "Kid", 7.5m));
        Equal(new ReportTransfer(bob.Id, "Bob", kid.Id, "Kid", 7.5m, "BE68 5390 0754 7034", "A. Smith", "PrivaVio - Trip - Kid"), t);
    }

    [Fact]
    public void Report_texts_and_formats()
    {
        Contains("en", ReportTexts.Languages);
        // "nl-BE" resolves to English here. An unknown key comes back as the key itself.
        Equal("en", ReportTexts.For("nl-BE").Language);
        Equal("No category", ReportTexts.For("xx")["category_none"]);
        Equal("no_such_key", En["no_such_key"]);
        // The minus sign goes before the symbol, with a non-breaking space and thousands grouping.
        // An unknown currency is shown by its code.
        Equal("-€\u00A01,234.50", En.Money(-1234.5m, "eur"));
        Equal("XYZ\u00A00.10", En.Money(0.1m, "XYZ"));
        Equal(("All time", "From 1 Mar 2026", "1 Mar 2026 – 31 Mar 2026"),
            (En.Period(null, null), En.Period(new DateTime(2026, 3, 1), null), En.Period(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31))));
        Equal("March 2026", En.Month(new DateTime(2026, 3, 1)));
    }

    [Theory]
    [InlineData("monthly", true)]
    [InlineData("Summary", false)]
    [InlineData(null, false)]
    public void Report_kinds(string? kind, bool valid) => Equal(valid, ReportKinds.IsValid(kind!));
}
