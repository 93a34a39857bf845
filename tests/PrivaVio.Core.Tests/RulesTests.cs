/*
 * Checks the rule classes that work on plain entities. It covers who may act for managed members,
 * group defaults and validation, role changes, recurrence dates, entitlements and group unlocks,
 * gift codes, feedback prompts, idle-account retention, default categories and locale mapping.
 * Time-based rules receive the fixed Now, so results don't depend on the clock, and Today is
 * derived from it. Entities come from Fixtures, and Ent builds entitlement rows dated relative to
 * Now. Most theories pin one branch per row.
 */
using PrivaVio.Core.Entities;
using PrivaVio.Core.Localization;
using PrivaVio.Core.Services;
using static PrivaVio.Core.Tests.Fixtures;

namespace PrivaVio.Core.Tests;

public class RulesTests
{
    static readonly DateTime Now = new(2026, 6, 15, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Who_may_act_for_a_managed_person()
    {
        // An owner, an admin, the kid's manager, a plain member and the managed kid.
        User owner = User("Olga"), admin = User("Adam"), parent = User("Pia"), other = User("Otto"), kid = User("Kid", managed: true);
        var kidMember = Member(kid);
        kidMember.ManagedByUserId = parent.Id;
        var group = Group("Home", Member(owner, GroupRole.Owner), Member(admin, GroupRole.Admin), Member(parent), Member(other), kidMember);

        // Anyone may act for themselves. An admin and the kid's manager may act for the kid, but a
        // plain member may not. The owner may not act for an unmanaged member, and the managed kid
        // may not act even for itself.
        True(ParticipantRules.CanActFor(group, other.Id, other.Id));
        True(ParticipantRules.CanActFor(group, admin.Id, kid.Id));
        True(ParticipantRules.CanActFor(group, parent.Id, kid.Id));
        False(ParticipantRules.CanActFor(group, other.Id, kid.Id));
        False(ParticipantRules.CanActFor(group, owner.Id, other.Id));
        False(ParticipantRules.CanActFor(group, kid.Id, kid.Id));
        // While the assigned manager is active, they are returned. Once they are inactive, the
        // owner takes over. An unmanaged member such as the owner gets null.
        Equal(parent.Id, ParticipantRules.EffectiveManager(group, kidMember)!.UserId);

        group.Members.Single(m => m.UserId == parent.Id).IsActive = false;
        Equal(owner.Id, ParticipantRules.EffectiveManager(group, kidMember)!.UserId);
        Null(ParticipantRules.EffectiveManager(group, group.Members.First()));
    }

    [Fact]
    public void Placeholder_addresses_and_opt_out_tokens()
    {
        var id = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");
        // The address is "managed-" plus the Guid without dashes at a fixed domain. A longer
        // domain ending the same way is not taken as a placeholder.
        Equal("managed-0f8fad5bd9cb469fa16570867728950e@participants.privavio.invalid", ParticipantRules.PlaceholderEmail(id));
        False(ParticipantRules.IsPlaceholderEmail("x@fakeparticipants.privavio.invalid"));
        // The token is 48 lowercase hex characters.
        Matches("^[0-9a-f]{48}$", ParticipantRules.NewOptOutToken());
    }

    [Fact]
    public void Default_participants_are_the_active_real_accounts()
    {
        User a = User("A"), b = User("B"), shared = User("Shared"), left = User("Left");
        var sharedMember = Member(shared);
        sharedMember.IsSharedAccount = true;
        var group = Group("G", Member(a), Member(b), sharedMember, Member(left, active: false));
        // Shared accounts and inactive members are left out, and member order is kept.
        Equal([a.Id, b.Id], GroupRules.DefaultParticipantIds(group));
        // The time of day is dropped and the kind becomes Utc. Null stays null.
        Equal(new DateTime(2026, 6, 15, 0, 0, 0, DateTimeKind.Utc), GroupRules.AsDate(new DateTime(2026, 6, 15, 18, 30, 0)));
        Null(GroupRules.AsDate(null));
    }

    [Theory]
    [InlineData("2026-06-10 18:00", "2026-06-10 09:00", 100, null)]
    [InlineData("2026-06-10", "2026-06-09 23:00", null, "The end date must be on or after the start date.")]
    [InlineData(null, null, -1, "The budget can't be negative.")]
    [InlineData(null, null, 10_000_001, "The budget is too large.")]
    public void Planning_period_and_budget(string? start, string? end, int? budget, string? error) =>
        Equal(error, GroupRules.ValidatePeriodAndBudget(
            start is null ? null : DateTime.Parse(start), end is null ? null : DateTime.Parse(end), (decimal?)budget));

    [Theory]
    [InlineData(GroupRole.Admin, GroupRole.Member, false, "Admin", "Only the owner can change roles.")]
    [InlineData(GroupRole.Owner, GroupRole.Member, true, "Admin", "People without the app can't get a role.")]
    [InlineData(GroupRole.Owner, GroupRole.Owner, false, "Member", "Transfer ownership instead.")]
    [InlineData(GroupRole.Owner, GroupRole.Member, false, "admin", "Role must be Member or Admin.")]
    [InlineData(GroupRole.Owner, GroupRole.Admin, false, "Member", null)]
    public void Only_the_owner_changes_roles_of_others(GroupRole actorRole, GroupRole targetRole, bool managed, string newRole, string? error) =>
        Equal(error, GroupRules.CheckRoleChange(Member(User("Actor"), actorRole), Member(User("T", managed), targetRole), newRole));

    [Fact]
    public void An_owner_cannot_change_their_own_role()
    {
        var owner = Member(User("O"), GroupRole.Owner);
        // The self check applies even to the owner.
        Equal("You can't change your own role.", GroupRules.CheckRoleChange(owner, owner, "Member"));
    }

    [Theory]
    [InlineData("weekly", 3, false, false)]
    [InlineData("monthly", 2, true, false)]
    [InlineData("yearly", 1, false, true)]
    [InlineData("yearly", 1, true, false)]
    [InlineData("daily", 1, false, false)]
    public void Recurrence_frequencies_and_intervals(string frequency, int interval, bool pocketMoney, bool valid) =>
        Equal(valid, RecurrenceRules.IsValid(frequency, interval, pocketMoney));

    [Theory]
    [InlineData("2026-01-31", "weekly", 2, 1, "2026-02-14")]
    [InlineData("2028-01-31", "monthly", 1, 1, "2028-02-29")]
    [InlineData("2028-01-31", "monthly", 1, 2, "2028-03-31")]
    [InlineData("2024-02-29", "yearly", 1, 1, "2025-02-28")]
    public void Occurrences_step_calendar_wise_from_the_start(string start, string frequency, int interval, int index, string expected) =>
        Equal(DateOnly.Parse(expected), RecurrenceRules.Occurrence(DateOnly.Parse(start), frequency, interval, index));

    [Fact]
    public void Recurrence_catch_up_and_end()
    {
        var start = new DateOnly(2026, 1, 10);
        // From 10 Jan monthly, index 2 is 10 Mar, which is not after the given date, so the first
        // index after is 3 (10 Apr).
        Equal(3, RecurrenceRules.FirstIndexAfter(start, "monthly", 1, new DateOnly(2026, 3, 10)));
        // The end is passed only on a later day, not on the end day itself.
        True(RecurrenceRules.IsPastEnd(new DateOnly(2026, 3, 11), new DateOnly(2026, 3, 10)));
        False(RecurrenceRules.IsPastEnd(new DateOnly(2026, 3, 10), new DateOnly(2026, 3, 10)));
        // An unknown frequency and a negative index throw different exception types.
        Throws<ArgumentException>(() => RecurrenceRules.Occurrence(start, "daily", 1, 1));
        Throws<ArgumentOutOfRangeException>(() => RecurrenceRules.Occurrence(start, "weekly", 1, -1));
        // 22:30 on 1 July becomes 2 July in Brussels, where summer time is two hours ahead of UTC.
        Equal(new DateOnly(2026, 7, 2), RecurrenceRules.TodayInBrussels(new DateTime(2026, 7, 1, 22, 30, 0)));
        True(RecurrenceRules.UnlockKindAllowsUnlimited("club"));
    }

    /// <summary>
    /// A null GroupId makes a personal entitlement. ageDays sets CreatedAt before Now, which orders
    /// competing rows.
    /// </summary>
    static Entitlement Ent(Guid user, string kind, Guid? group = null, string status = "active", DateTime? expires = null, int ageDays = 0) =>
        new() { UserId = user, Kind = kind, GroupId = group, Source = "web", Status = status, ExpiresAt = expires, CreatedAt = Now.AddDays(-ageDays) };

    [Theory]
    [InlineData("active", null, true)]
    [InlineData("active", -1, false)]
    [InlineData("refunded", null, false)]
    public void Entitlement_active(string status, int? expiresInDays, bool active) =>
        Equal(active, EntitlementRules.IsActive(Ent(Guid.NewGuid(), "pro", status: status,
            expires: expiresInDays is { } d ? Now.AddDays(d) : null), Now));

    [Fact]
    public void Club_pool_seats_and_pro()
    {
        // The first member is CoAdmin, the next three Admin and the last a plain Member, joined on
        // consecutive days.
        var users = Enumerable.Range(1, 5).Select(i => User("M" + i)).ToArray();
        var members = users.Select((u, i) => Member(u, i == 0 ? GroupRole.CoAdmin : GroupRole.Admin)).ToArray();
        for (var i = 0; i < members.Length; i++) members[i].JoinedAt = Now.AddDays(i);
        members[4].Role = GroupRole.Member;
        var group = Group("Club", members);
        var club = new[] { Ent(users[1].Id, "club", group.Id) };

        // Admins come first in join order, then the CoAdmin. The plain member is left out.
        Equal([users[1].Id, users[2].Id, users[3].Id, users[0].Id], EntitlementRules.Managers(group).Select(m => m.UserId));
        // A group club grants pro to an admin but not to the CoAdmin. A personal pro row works
        // with a null user, and IsPremium alone grants pro.
        True(EntitlementRules.HasPro(users[3].Id, users[3], [], [(group, club)], Now));
        False(EntitlementRules.HasPro(users[0].Id, users[0], [], [(group, club)], Now));
        True(EntitlementRules.HasPro(users[4].Id, null, [Ent(users[4].Id, "pro")], [], Now));
        users[0].IsPremium = true;
        True(EntitlementRules.HasPro(users[0].Id, users[0], [], [], Now));
    }

    [Fact]
    public void Group_unlock_order()
    {
        User admin = User("Adam"), buyer = User("Bea");
        var group = Group("G", Member(admin, GroupRole.Admin), Member(buyer));
        Func<Guid, string> nameOf = id => id == buyer.Id ? "Bea" : "?";
        var rows = new[] { Ent(buyer.Id, "group_pass", group.Id, ageDays: 5), Ent(buyer.Id, "club", group.Id), Ent(buyer.Id, "club", Guid.NewGuid(), ageDays: 9) };

        // This group's club wins over its older group pass and over a club bought for another
        // group, and the buyer's name comes from nameOf. Without rows, an admin with pro unlocks
        // as "pro", named from the member's user since nameOf gives "?" for him. A plain member
        // with pro unlocks nothing.
        Equal(new GroupUnlock("club", buyer.Id, "Bea"), EntitlementRules.Unlock(group, rows, new HashSet<Guid>(), nameOf, Now));
        Equal(new GroupUnlock("pro", admin.Id, "Adam"), EntitlementRules.Unlock(group, [], new HashSet<Guid> { admin.Id }, nameOf, Now));
        Null(EntitlementRules.Unlock(group, [], new HashSet<Guid> { buyer.Id }, nameOf, Now));
        // Lookup ignores case, and an unknown plan gives null.
        Equal(4.99m, EntitlementRules.Find("GROUP_PASS")!.PriceEur);
        Null(EntitlementRules.Find("platinum"));
        Equal((10, 50), (FreemiumLimits.MaxFreeUsers, FreemiumLimits.MaxFreeTransactions));
    }

    [Theory]
    [InlineData("app_store", null, null, "https://apps.apple.com/account/subscriptions")]
    [InlineData("google_play", "https://play.example/m", null, "https://play.example/m")]
    [InlineData("web", "https://pay.example/m", "https://pay.example/c", "https://pay.example/c")]
    [InlineData("manual", null, null, "mailto:support@splitapp.example")]
    public void Where_an_entitlement_is_managed(string source, string? manage, string? cancel, string expected) =>
        Equal(expected, EntitlementRules.WhereToManage(new Entitlement { Source = source, Kind = "pro", ManageUrl = manage, CancelUrl = cancel }));

    [Fact]
    public void Gift_codes_round_trip_through_their_printed_form()
    {
        var code = GiftRules.NewCode();
        // Normalize undoes Format and lowercasing, and accepts spaces and any grouping. A code
        // differing in its last character is refused.
        Equal(code, GiftRules.Normalize(GiftRules.Format(code).ToLowerInvariant()));
        Equal("ABCD-2345-67EF", GiftRules.Format(GiftRules.Normalize("abcd 234567 ef")!));
        Null(GiftRules.Normalize("ABCD-2345-67E0"));
        // A price key maps back to its plan even when uppercased, but the plan name itself is not
        // a key.
        Equal("pro_yearly", GiftRules.PlanForPriceKey(GiftRules.PriceKey("PRO_YEARLY").ToUpperInvariant()));
        Null(GiftRules.PlanForPriceKey("pro_yearly"));
        // CR LF becomes LF, the control character is dropped and the ends are trimmed. A limit of
        // 6 gives "Happy " and then "Happy" after trimming.
        Equal("Hi\nthere", GiftRules.CleanText("  Hi\r\nthere\u0007 ", 60));
        Equal("Happy", GiftRules.CleanText("Happy birthday", 6));
    }

    [Theory]
    [InlineData("active", 1, "active", true)]
    [InlineData("active", -1, "expired", false)]
    [InlineData("redeemed", 1, "redeemed", false)]
    public void Gift_status_and_redemption(string status, int expiresInDays, string shown, bool redeemable)
    {
        // An active code past expiry shows as "expired". Only an unexpired active code is
        // redeemable.
        var gift = new GiftCode { Status = status, ExpiresAt = Now.AddDays(expiresInDays) };
        Equal((shown, redeemable), (GiftRules.DisplayStatus(gift, Now), GiftRules.CanRedeem(gift, Now)));
    }

    static readonly DateOnly Today = DateOnly.FromDateTime(Now);
    /// <summary>
    /// The second value sets how many days old the account is.
    /// </summary>
    static UserActivityStats Stats(int ageDays = 30) => new(null, Now.AddDays(-ageDays), 10, 3, 20, 3);

    [Fact]
    public void Feedback_asks_active_users_at_spaced_intervals()
    {
        var options = new FeedbackOptions();
        // The fields are overall eligibility, satisfaction prompt, review request and blocking
        // reason. At 30 days old with version 3 all pass, and at 20 days the reason is "too_new".
        Equal(new FeedbackEligibilityResult(true, true, true, null),
            FeedbackEligibility.Evaluate(new User(), Stats(), options, Today, Now, 3));
        Equal(new FeedbackEligibilityResult(false, false, false, "too_new"),
            FeedbackEligibility.Evaluate(new User(), Stats(ageDays: 20), options, Today, Now, 3));

        // A satisfaction prompt shown 30 days ago blocks another, while a review asked 200 days
        // ago can be asked again.
        var asked = new User { SatisfactionPromptLastShownAt = Now.AddDays(-30), ReviewRequestLastAt = Now.AddDays(-200) };
        Equal(new FeedbackEligibilityResult(true, false, true, "satisfaction_interval"),
            FeedbackEligibility.Evaluate(asked, Stats(), options, Today, Now, 3));
        var dismissed = new User { SatisfactionPromptDismissCount = 3, SatisfactionPromptDismissAppMajor = 3, ReviewRequestLastAt = Now.AddDays(-10) };
        // Three dismissals on major 3 block the satisfaction prompt, and the review asked 10 days
        // ago blocks a new one. On major 4 the prompt is allowed again.
        Equal(new FeedbackEligibilityResult(true, false, false, "satisfaction_dismissed"),
            FeedbackEligibility.Evaluate(dismissed, Stats(), options, Today, Now, 3));
        True(FeedbackEligibility.Evaluate(dismissed, Stats(), options, Today, Now, 4).EligibleForSatisfactionPrompt);
    }

    [Theory]
    [InlineData("3.2.1-beta", 3)]
    [InlineData("v3.2", null)]
    [InlineData("", null)]
    public void Major_version_is_the_leading_number(string version, int? major) =>
        Equal(major, FeedbackEligibility.MajorVersion(version));

    [Theory]
    [InlineData("2026-06-14", "2026-06-14")]
    [InlineData("2026-06-17", "2026-06-15")]
    [InlineData("junk", "2026-06-15")]
    public void Activity_day_trusts_the_client_within_one_day(string client, string expected) =>
        Equal(DateOnly.Parse(expected), FeedbackEligibility.ResolveActivityDay(client, Now));

    [Theory]
    [InlineData(800, null, false, false, AccountRetention.Action.Warn)]
    [InlineData(800, null, true, false, AccountRetention.Action.None)]
    [InlineData(100, null, false, false, AccountRetention.Action.None)]
    [InlineData(900, 91, false, false, AccountRetention.Action.Delete)]
    [InlineData(900, 60, false, false, AccountRetention.Action.None)]
    [InlineData(900, 91, true, false, AccountRetention.Action.None)]
    [InlineData(10, 91, false, false, AccountRetention.Action.ClearWarning)]
    [InlineData(900, null, false, true, AccountRetention.Action.None)]
    public void Idle_accounts_are_warned_then_deleted(int idleDays, int? warnedDaysAgo, bool purchase, bool managed, AccountRetention.Action action)
    {
        var user = new User { Email = "a@example.com", CreatedAt = Now.AddDays(-1000), LastLoginAt = Now.AddDays(-idleDays),
            IsManaged = managed, InactivityWarningSentAt = warnedDaysAgo is { } w ? Now.AddDays(-w) : null };
        Equal(action, AccountRetention.Decide(user, null, purchase, Now));
    }

    [Fact]
    public void Deleted_accounts_and_expired_archived_groups()
    {
        var id = Guid.NewGuid();
        // Deleted accounts get the Guid without dashes at a fixed domain, which IsLiveAccount then
        // rejects.
        Equal($"deleted-{id:N}@privavio.deleted", AccountRetention.DeletedEmail(id));
        False(AccountRetention.IsLiveAccount(new User { Email = AccountRetention.DeletedEmail(id) }));
        True(AccountRetention.IsLiveAccount(new User { Email = "a@example.com" }));
        // Exactly 730 days after archiving is expired, 729 is not, and a group that isn't archived
        // never expires.
        True(AccountRetention.ArchivedGroupExpired(new Group { IsArchived = true, ArchivedAt = Now.AddDays(-730) }, Now));
        False(AccountRetention.ArchivedGroupExpired(new Group { IsArchived = true, ArchivedAt = Now.AddDays(-729) }, Now));
        False(AccountRetention.ArchivedGroupExpired(new Group { ArchivedAt = Now.AddDays(-900) }, Now));
    }

    [Theory]
    [InlineData("nl-BE", "Eten & drinken", "Overig")]
    [InlineData("xx", "Food & drinks", "Other")]
    public void Default_categories_come_in_the_users_language(string? language, string first, string last)
    {
        // Six names: "nl-BE" gives Dutch, and an unknown language gives English.
        var names = DefaultExpenseCategories.ForLanguage(language);
        Equal((6, first, last), (names.Count, names[0], names[^1]));
    }

    [Theory]
    [InlineData("pt_PT", "pt-PT")]
    [InlineData("pt", "pt-BR")]
    [InlineData("no", "nb")]
    [InlineData("zh-Hant-HK", "zh-TW")]
    [InlineData("xx-YY", "en")]
    public void Languages_map_to_the_closest_offered_one(string? code, string expected) =>
        Equal(expected, SupportedLocales.NormalizeLanguage(code));

    [Fact]
    public void Currencies_are_those_expenses_accept_with_symbols()
    {
        // The currency list matches the expense currencies in order. Symbol lookup trims and
        // ignores case, and an unknown code gets null.
        Equal(ExchangeRates.ExpenseCurrencies, SupportedLocales.Currencies.Select(c => c.Code));
        Equal("€", SupportedLocales.GetCurrencySymbol(" eur"));
        Null(SupportedLocales.GetCurrencySymbol("XYZ"));
        // Normalising an unknown code falls back to EUR. Detection uses the region, so "fr"
        // without one gives EUR, and the language drops its region.
        Equal(("USD", "EUR"), (SupportedLocales.NormalizeCurrency("usd"), SupportedLocales.NormalizeCurrency("XYZ")));
        Equal(("USD", "CHF", "EUR"), (SupportedLocales.DetectCurrency("en-US"), SupportedLocales.DetectCurrency("de-CH"), SupportedLocales.DetectCurrency("fr")));
        Equal("fr", SupportedLocales.DetectLanguage("fr-CA"));
    }
}
