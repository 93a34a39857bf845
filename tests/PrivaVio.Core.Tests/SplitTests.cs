/*
 * Checks the core rules for splitting an expense by calling static helpers directly with
 * hand-built inputs. Splits are validated against a fixed three-member group, then built into
 * stored shares and turned back into requests, with custom amounts taking priority over weights
 * and weights over an equal split. Other tests cover pending-amount rules, reminder and ask
 * timing, expense filtering and ordering, who may resolve a dispute, removing a participant, and
 * per-person totals for an activity. Each case states exact decimal outputs, so any change in
 * rounding shows up as a failure.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;
using PrivaVio.Core.Services;
using static PrivaVio.Core.Tests.Fixtures;

namespace PrivaVio.Core.Tests;

public class SplitTests
{
    /// <summary>
    /// Fresh random ids for each run; C lets the custom-share cases use three members.
    /// </summary>
    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();
    /// <summary>
    /// Passed to the validator as the group's member set; an id outside it gets the membership
    /// error.
    /// </summary>
    static readonly HashSet<Guid> Members = [A, B, C];
    /// <summary>
    /// Builds a participant with an optional custom share and weight; leaving both null asks for an
    /// equal share.
    /// </summary>
    static ExpenseParticipantRequest P(Guid id, decimal? share = null, decimal? weight = null) => new(id, share, weight);

    [Fact]
    public void Validator_accepts_valid_splits()
    {
        // Three shares of 33.33 sum to 99.99, one cent short of 100, and still pass, while the
        // 33.32 row in BadSplits (two cents short) is refused, so a one-cent gap is tolerated.
        Null(ExpenseSplitValidator.Validate(100m, [P(A, 33.33m), P(B, 33.33m), P(C, 33.33m)], Members));
        // A participant with no weight can sit beside one weighted 2.5 without error.
        Null(ExpenseSplitValidator.Validate(100m, [P(A), P(B, weight: 2.5m)], Members));
    }

    /// <summary>
    /// Each row breaks one rule and names the message expected; 15 and -5 still sum to 10, so only
    /// the negative-share rule trips, and 0.05 falls below the 0.1 weight floor.
    /// </summary>
    public static TheoryData<decimal, ExpenseParticipantRequest[], string> BadSplits => new()
    {
        { 0m, [P(A)], "Amount must be greater than zero." },
        { 1_000_000_001m, [P(A)], "Amount is too large." },
        { 10m, [], "At least one participant is required." },
        { 10m, [P(A), P(A)], "Each participant may only appear once." },
        { 10m, [P(A), P(Guid.NewGuid())], "Participants must be members of this group." },
        { 10m, [P(A, weight: 0.05m)], "Split factors must be between 0.1 and 100." },
        { 10m, [P(A, 10m), P(B)], "Provide a custom share for every participant, or for none." },
        { 10m, [P(A, 15m), P(B, -5m)], "Shares cannot be negative." },
        { 100m, [P(A, 33.33m), P(B, 33.33m), P(C, 33.32m)], "Custom shares must add up to the expense amount." },
    };

    [Theory, MemberData(nameof(BadSplits))]
    public void Validator_names_the_first_problem(decimal amount, ExpenseParticipantRequest[] participants, string error) =>
        Equal(error, ExpenseSplitValidator.Validate(amount, participants, Members));

    [Fact]
    public void Shares_custom_then_weighted_then_equal()
    {
        var id = Guid.NewGuid();
        // Custom shares are kept as given, and every resulting row is marked not equal.
        var custom = ExpenseShares.Build(id, 100m, [P(A, 30m), P(B, 70m)]);
        Equal([30m, 70m], custom.Select(p => p.Share));
        All(custom, p => False(p.IsEqual));

        // Weights 2, 1, 1 on 10.01 give exact parts 5.005, 2.5025 and 2.5025; cents of 5.00, 2.50
        // and 2.50 leave one cent over, which goes to the first participant, making 5.01 so the
        // total stays 10.01.
        var weighted = ExpenseShares.Build(id, 10.01m, [P(A, weight: 2m), P(B), P(C)]);
        Equal([5.01m, 2.50m, 2.50m], weighted.Select(p => p.Share));
        // A participant given no weight is stored with weight 1.
        Equal([2m, 1m, 1m], weighted.Select(p => p.Weight!.Value));

        var equal = ExpenseShares.Build(id, 90m, [P(A), P(B), P(C)]);
        // 90 over three equal participants is 30 each, and every row carries the id passed to
        // Build.
        All(equal, p => True(p.IsEqual && p.Share == 30m && p.ExpenseId == id));
        // No participants yields an empty list rather than an error.
        Empty(ExpenseShares.Build(id, 90m, []));
    }

    [Fact]
    public void Stored_share_back_to_request()
    {
        var equal = new ExpenseParticipant { UserId = A, Share = 5m, IsEqual = true };
        var weighted = new ExpenseParticipant { UserId = B, Share = 5m, IsEqual = false, Weight = 1.5m };
        var custom = new ExpenseParticipant { UserId = C, Share = 5m, IsEqual = false };
        // ToRequest runs the converter only on custom shares, so the stored 5 comes back as 10;
        // equal rows drop the share, and weighted rows keep only their weight.
        Equal(P(A), ExpenseShares.ToRequest(equal, s => s * 2));
        Equal(P(B, weight: 1.5m), ExpenseShares.ToRequest(weighted, s => s * 2));
        Equal(P(C, 10m), ExpenseShares.ToRequest(custom, s => s * 2));
    }

    /// <summary>
    /// 0.1 is an inclusive lower bound; 1.005 lies inside the range yet fails, and unlike the
    /// passing weights 1.5 and 2.5 it has a third decimal place.
    /// </summary>
    [Theory]
    [InlineData(0.1, true)]
    [InlineData(0.09, false)]
    [InlineData(1.005, false)]
    public void Weight_bounds(double weight, bool valid) =>
        Equal(valid, SplitWeights.IsValid((decimal)weight));

    [Fact]
    public void Weights_allocate_exact_cents()
    {
        // 10 over three equal weights gives 3.33 each with 0.01 left over, which goes to the
        // first: 3.34 + 3.33 + 3.33 = 10.
        Equal([3.34m, 3.33m, 3.33m], SplitWeights.Allocate(10m, [1m, 1m, 1m]));
        // Weights 2 and 1 give 6.666… and 3.333…, allocated as 6.67 and 3.33, again summing to
        // exactly 10.
        Equal([6.67m, 3.33m], SplitWeights.Allocate(10m, [2m, 1m]));
        Empty(SplitWeights.Allocate(10m, []));
        // Weights that total zero cannot be shared out, so the call throws instead of returning
        // parts.
        Throws<ArgumentException>(() => SplitWeights.Allocate(10m, [0m, 0m]));
        // A weight of exactly 1 counts the same as none; a split is weighted only when some weight
        // differs from 1.
        False(SplitWeights.IsWeighted([P(A), P(B, weight: 1m)]));
        True(SplitWeights.IsWeighted([P(A), P(B, weight: 2m)]));
    }

    /// <summary>
    /// Both participants get 5 when custom is true. eur against EUR passes the currency check and
    /// reaches the estimate rule, so currencies compare case-insensitively; an estimate of 0 is
    /// accepted and -1 is not.
    /// </summary>
    [Theory]
    [InlineData(true, "EUR", "EUR", 10, "pending_equal_only")]
    [InlineData(false, "usd", "EUR", 10, "pending_currency")]
    [InlineData(false, "eur", "EUR", -1, "estimate_invalid")]
    [InlineData(false, "eur", "EUR", 0, null)]
    public void Pending_expense_rules(
        bool custom, string currency, string groupCurrency, double estimate, string? code) =>
        Equal(code, Code(PendingAmountRules.ValidateCreate(
            [P(A, custom ? 5m : null), P(B, custom ? 5m : null)], currency, groupCurrency, (decimal)estimate)));

    [Fact]
    public void Pending_edit_and_estimate()
    {
        // With null participants, a null estimate and matching currencies nothing is reported; a
        // different currency alone yields pending_currency.
        Null(PendingAmountRules.ValidateUpdate(null, "EUR", "EUR", null));
        Equal("pending_currency", Code(PendingAmountRules.ValidateUpdate(null, "GBP", "EUR", null)));
        // Rounds half away from zero to cents: 12.345 becomes 12.35, not the 12.34 that banker's
        // rounding gives; a zero estimate becomes null.
        Equal(12.35m, PendingAmountRules.NormalizeEstimate(12.345m));
        Null(PendingAmountRules.NormalizeEstimate(0m));
    }

    /// <summary>
    /// A first reminder is due at seven days old but not at six; one sent six days earlier blocks
    /// another at twenty days, and after four no fifth is due even thirty days later. The off flag
    /// is false in every row.
    /// </summary>
    [Theory]
    [InlineData(6, 0, null, false, false)]
    [InlineData(7, 0, null, false, true)]
    [InlineData(20, 1, 6, false, false)]
    [InlineData(60, 4, 30, false, false)]
    public void Pending_reminders_due(
        int daysOld, int sent, int? daysSinceLast, bool off, bool due)
    {
        // Every other time is derived from this fixed instant, so the results never depend on the
        // clock.
        var now = new DateTime(2026, 5, 1, 12, 0, 0);
        Equal(due, PendingAmountRules.ReminderDue(now.AddDays(-daysOld), sent,
            daysSinceLast is { } d ? now.AddDays(-d) : null, off, now));
    }

    [Fact]
    public void A_debtor_may_ask_once_per_day()
    {
        var now = DateTime.UtcNow;
        // With no earlier ask one is allowed; 23 hours since the last is too soon, and exactly 24
        // hours is allowed.
        True(PendingAmountRules.CanAsk(null, now));
        False(PendingAmountRules.CanAsk(now.AddHours(-23), now));
        True(PendingAmountRules.CanAsk(now.AddHours(-24), now));
    }

    [Fact]
    public void Filter_keeps_matching_expenses_newest_first()
    {
        User ann = User("Ann"), bob = User("Bob");
        var cat = Guid.NewGuid();
        var act = Guid.NewGuid();
        var e1 = Expense(ann, 10m, new DateTime(2026, 3, 1, 9, 0, 0), ann, bob);
        var e2 = Expense(bob, 20m, new DateTime(2026, 3, 5, 23, 0, 0), bob);
        var e3 = Expense(ann, 30m, new DateTime(2026, 3, 5, 23, 0, 0), ann);
        var e4 = Expense(ann, 40m, new DateTime(2026, 3, 9), ann);
        // e2 and e3 share the same date, so order falls back to CreatedAt: e2 is a minute older
        // and sorts after e3.
        e2.CreatedAt = e3.CreatedAt.AddMinutes(-1);
        e1.CategoryId = cat; e3.Category = "Food"; e4.ActivityId = act;
        Expense[] all = [e1, e2, e3, e4];

        // Ends arrive swapped and with times of day: still the whole days 1..5 March.
        Equal([e3, e2, e1], ExpenseFilter.Apply(all, new DateTime(2026, 3, 5, 1, 0, 0), new DateTime(2026, 3, 1, 22, 0, 0)));
        // Uncategorized matches expenses with neither CategoryId nor Category text; e4 would match
        // too, but it falls after the to day.
        Equal([e2], ExpenseFilter.Apply(all, categoryId: "Uncategorized", to: new DateTime(2026, 3, 8)));
        Equal([e1], ExpenseFilter.Apply(all, categoryId: cat.ToString()));
        Equal([e2], ExpenseFilter.Apply(all, payerId: bob.Id));
        // Matches expenses where the user is a participant, not only the payer, newest first.
        Equal([e2, e1], ExpenseFilter.Apply(all, participantId: bob.Id));
        Equal([e4], ExpenseFilter.Apply(all, activityId: act));
        // A category value that is neither a GUID nor Uncategorized is ignored rather than
        // matching nothing.
        Equal(4, ExpenseFilter.Apply(all, categoryId: "not-a-guid").Count());
    }

    [Fact]
    public void Who_may_resolve_a_dispute()
    {
        // The owner is set up but never asserted; kid is managed, and other becomes its manager
        // below.
        User owner = User("Olga"), admin = User("Adam"), payer = User("Pia"), other = User("Otto"),
            kid = User("Kid", managed: true), gone = User("Gone");
        var kidMember = Member(kid);
        kidMember.ManagedByUserId = other.Id;
        var group = Group("Trip", Member(owner, GroupRole.Owner), Member(admin, GroupRole.Admin), Member(payer),
            Member(other), kidMember, Member(gone, GroupRole.Admin, active: false));
        var expense = Expense(payer, 30m, DateTime.Today, payer, other);

        // An admin and the payer may resolve; a plain participant, an inactive admin and a managed
        // member may not.
        True(DisputeRules.CanResolve(group, expense, admin.Id));
        True(DisputeRules.CanResolve(group, expense, payer.Id));
        False(DisputeRules.CanResolve(group, expense, other.Id));
        False(DisputeRules.CanResolve(group, expense, gone.Id));
        False(DisputeRules.CanResolve(group, expense, kid.Id));
        // The manager of a managed payer may resolve in that payer's name.
        True(DisputeRules.CanResolve(group, Expense(kid, 5m, DateTime.Today, kid), other.Id));
    }

    [Fact]
    public void Dispute_removes_a_participant()
    {
        User a = User("A"), b = User("B"), c = User("C");
        var expense = Expense(a, 90m, DateTime.Today, a, b, c);
        True(DisputeRules.CanRemoveParticipant(expense, c.Id));
        False(DisputeRules.CanRemoveParticipant(expense, Guid.NewGuid()));
        // Removing c from 90 split three ways leaves 45 each for a and b.
        Equal([(a.Id, 45m), (b.Id, 45m)], DisputeRules.SharesWithout(expense, c.Id));

        // Once any participant's share is not equal, removal is refused.
        expense.Participants.First().IsEqual = false;
        False(DisputeRules.CanRemoveParticipant(expense, c.Id));
        // Removing the only participant is refused.
        False(DisputeRules.CanRemoveParticipant(Expense(a, 9m, DateTime.Today, a), a.Id));
    }

    [Fact]
    public void Activity_people()
    {
        User a = User("Ann"), b = User("Bob");
        var people = ActivityCalculator.People([Expense(a, 30m, DateTime.Today, a, b), Expense(b, 10m, DateTime.Today, b)],
            new Dictionary<Guid, string> { [a.Id] = "Ann", [b.Id] = "Bob" });
        // Ann paid 30 and owes half of it, 15, for a net of +15; Bob paid 10 and owes 15 plus his
        // own 10, so 25, for a net of -15.
        Equal([new ActivityPersonDto(a.Id, "Ann", 30m, 15m, 15m), new ActivityPersonDto(b.Id, "Bob", 10m, 25m, -15m)], people);
    }
}
