// Uses PrivaVio.Core the way a server would: it splits a few expenses, works out balances and
// settle-up transfers from them, builds the group report and writes an invitation e-mail.
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;
using PrivaVio.Core.Reports;
using PrivaVio.Core.Services;

// Only Ann is given an IBAN; each person's e-mail is their lowercased name at example.com.
User Person(string name, string? iban = null) => new() { Id = Guid.NewGuid(), DisplayName = name, Email = $"{name.ToLowerInvariant()}@example.com", Iban = iban };
User ann = Person("Ann", "BE68539007547034"), bob = Person("Bob"), cid = Person("Cid");
var group = new Group { Id = Guid.NewGuid(), Name = "Ski trip", Currency = "EUR" };
// Ann joins as owner and the other two as members; each membership carries both the user id and
// the User object.
foreach (var (u, role) in new[] { (ann, GroupRole.Owner), (bob, GroupRole.Member), (cid, GroupRole.Member) })
    group.Members.Add(new GroupMember { GroupId = group.Id, UserId = u.Id, User = u, Role = role });

// Each expense: who paid, how much, what for, and how it is split (equal, custom amounts or weights).
Expense Spend(User payer, decimal amount, string what, int day, params ExpenseParticipantRequest[] split)
{
    var allowed = group.Members.Select(m => m.UserId).ToHashSet();
    // Validate yields an error message or null, checked against the members' ids; a message stops
    // the example with an exception before the expense is built.
    if (ExpenseSplitValidator.Validate(amount, split, allowed) is { } error) throw new InvalidOperationException(error);
    var e = new Expense { Id = Guid.NewGuid(), GroupId = group.Id, PaidByUserId = payer.Id, PaidByUser = payer, Amount = amount,
        Description = what, ExpenseDate = new DateTime(2026, 2, day), CreatedAt = new DateTime(2026, 2, day) };
    // The shares built from the split become the expense's participants, which the balance sum
    // below reads.
    foreach (var p in ExpenseShares.Build(e.Id, amount, split)) e.Participants.Add(p);
    return e;
}
// One expense per split style: equal, weighted with Ann at weight 2, and custom amounts of 15, 20
// and 10 that add up to the 45 paid.
List<Expense> expenses =
[
    Spend(ann, 240m, "Chalet", 1, new(ann.Id), new(bob.Id), new(cid.Id)),
    Spend(bob, 100m, "Ski passes", 2, new(ann.Id, Weight: 2m), new(bob.Id), new(cid.Id)),
    Spend(cid, 45m, "Fondue", 3, new(ann.Id, 15m), new(bob.Id, 20m), new(cid.Id, 10m)),
];
// A confirmed payment of 30 from Cid to Ann, which raises Cid's balance and lowers Ann's.
List<Settlement> settlements =
[
    new() { Id = Guid.NewGuid(), GroupId = group.Id, FromUserId = cid.Id, ToUserId = ann.Id, Amount = 30m,
        Status = "confirmed", SettlementDate = new DateTime(2026, 2, 4) },
];

// Balance: paid − share + sent − received (positive: the group owes this person).
var balances = group.Members.ToDictionary(m => m.UserId, m =>
    expenses.Where(e => e.PaidByUserId == m.UserId).Sum(e => e.Amount)
    - expenses.SelectMany(e => e.Participants).Where(p => p.UserId == m.UserId).Sum(p => p.Share)
    + settlements.Where(s => s.FromUserId == m.UserId).Sum(s => s.Amount)
    - settlements.Where(s => s.ToUserId == m.UserId).Sum(s => s.Amount));
var names = group.Members.ToDictionary(m => m.UserId, m => m.User.DisplayName);

// Settle up greedily: the largest debtor pays the largest creditor until everyone is square.
var suggestions = new List<SettlementSuggestionDto>();
// Rounded to cents into a working copy, so the settle-up loop can drain it without touching the
// balances the report receives.
var open = balances.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 2));
// Loops while anyone still owes at least a cent; the half-cent threshold keeps balances at zero
// from counting as debt.
while (open.Values.Any(v => v < -0.005m))
{
    var from = open.MinBy(kv => kv.Value).Key;
    var to = open.MaxBy(kv => kv.Value).Key;
    // The smaller of debt and credit, so each round squares at least one side: with Bob at −30 and
    // Ann at +50, Bob pays 30, leaving Ann at +20.
    var amount = Math.Min(-open[from], open[to]);
    suggestions.Add(new(from, names[from], to, names[to], amount));
    open[from] += amount;
    open[to] -= amount;
}

var source = new ReportSource
{
    Group = group, Expenses = expenses, Settlements = settlements, Balances = balances, Suggestions = suggestions,
    RequesterId = ann.Id, RequesterName = ann.DisplayName,
};
var texts = ReportTexts.For("en");
var report = ReportBuilder.Build(source, new ReportRequest(), texts);

Console.WriteLine($"Report for {report.GroupName} ({texts.Period(report.From, report.To)})");
Console.WriteLine($"  Total spent: {texts.Money(report.TotalSpent, report.Currency)} in {report.ExpenseCount} expenses");
Console.WriteLine($"  Still open:  {texts.Money(report.OpenAmount, report.Currency)}");
foreach (var p in report.People)
    Console.WriteLine($"  {p.Name,-4} paid {texts.Money(p.Paid, report.Currency),10}  share {texts.Money(p.Share, report.Currency),10}  balance {texts.Money(p.Balance, report.Currency),10}");
// The IBAN and QR flag are printed only for transfers that carry an IBAN.
foreach (var t in report.Transfers)
    Console.WriteLine($"  {t.FromName} pays {t.ToName} {texts.Money(t.Amount, report.Currency)}" + (t.Iban is null ? "" : $" to {t.Iban} (SEPA QR {(t.QrPayload is null ? "no" : "yes")})"));

// Only the subject and the HTML length are printed, not the invitation body itself.
var invite = InvitationEmailBuilder.BuildHtml("dana@example.com", ann.DisplayName, group.Name, "K7M2PQ9XTA", "https://app.example", "en");
Console.WriteLine($"Invitation subject: {InvitationEmailBuilder.BuildSubject(group.Name, ann.DisplayName, "en")}");
Console.WriteLine($"Invitation body: {invite.Length} characters of HTML");
