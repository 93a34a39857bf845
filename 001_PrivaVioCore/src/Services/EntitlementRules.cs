using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>
/// The pure logic behind PRO and the pools: what a purchase unlocks, who inside it gets the
/// benefits, and whether something is still active. No database, no clock of its own, no HTTP –
/// so the rules can be tried against every combination without standing up a server.
/// </summary>
public static class EntitlementRules
{
    /// <summary>A club pool covers this many managers at once.</summary>
    public const int ClubProSeats = 3;

    /// <summary>The expense count in a period from which the warning applies.</summary>
    public const int ExpenseWarningFrom = 40;

    /// <summary>The plans on sale, by their id, with their kind, price and billing period.</summary>
    public static readonly IReadOnlyList<PlanInfo> Catalog =
    [
        new PlanInfo("group_pass", "group_pass", 4.99m, null, false, false, true, null),
        new PlanInfo("pro_monthly", "pro", 2.49m, "month", true, false, false, 1),
        new PlanInfo("pro_yearly", "pro", 19.99m, "year", true, false, false, 12),
        new PlanInfo("pro_lifetime", "pro", 49.99m, null, false, true, false, null),
        new PlanInfo("club_yearly", "club", 49m, "year", false, true, true, 12),
    ];

    /// <summary>
    /// Matches the plan id without regard to case and returns null for an unknown one, so callers
    /// must handle a missing plan rather than expect an exception.
    /// </summary>
    public static PlanInfo? Find(string plan) =>
        Catalog.FirstOrDefault(p => string.Equals(p.Plan, plan, StringComparison.OrdinalIgnoreCase));

    /// <summary>True while a row still gives anything – it is not refunded, expired, or lapsed.</summary>
    public static bool IsActive(Entitlement e, DateTime utcNow) =>
        e.Status is not ("refunded" or "expired")
        && (e.ExpiresAt is null || e.ExpiresAt > utcNow);

    /// <summary>
    /// Whether the PRO flag on the account itself still applies: it is set, and not past its expiry.
    /// </summary>
    public static bool HasLegacyPremium(User user, DateTime utcNow) =>
        user.IsPremium && (user.PremiumExpiresAt is null || user.PremiumExpiresAt > utcNow);

    /// <summary>
    /// The managers of a group, in the order a club pool is filled by, each role by when they
    /// joined. Active, human members only – a managed profile has no account to be the
    /// beneficiary of anything.
    /// </summary>
    public static IReadOnlyList<GroupMember> Managers(Group group) =>
        [.. group.Members
            .Where(m => m.IsActive && m.User is { IsManaged: false }
                        && m.Role is GroupRole.Admin or GroupRole.CoAdmin)
            .OrderByDescending(m => m.Role)
            .ThenBy(m => m.JoinedAt)];

    /// <summary>
    /// Whether a user holds PRO at all, and where from: the account flag, a personal purchase, or
    /// one of the first <see cref="ClubProSeats"/> managers of a group whose pool is active.
    /// </summary>
    /// <param name="ownEntitlements">The user's own entitlements (personal pro and their group memberships' club ones).</param>
    /// <param name="managedGroups">For each group the user administers: that group's entitlements.</param>
    public static bool HasPro(
        Guid userId,
        User? user,
        IEnumerable<Entitlement> ownEntitlements,
        IEnumerable<(Group Group, IEnumerable<Entitlement> Entitlements)> managedGroups,
        DateTime utcNow) =>
        (user is not null && HasLegacyPremium(user, utcNow))
        || ownEntitlements.Any(e => e.UserId == userId && e.Kind == "pro" && IsActive(e, utcNow))
        || managedGroups.Any(g =>
            g.Entitlements.Any(e => e.Kind == "club" && e.GroupId == g.Group.Id && IsActive(e, utcNow))
            && Managers(g.Item1).Take(ClubProSeats).Any(m => m.UserId == userId));

    /// <summary>
    /// What unlocks a group's limits for everyone in it, or null when nothing does – the group's
    /// own active entitlement first (a club pool before a group pass, then the oldest), then a
    /// manager's personal PRO. <paramref name="managersWithPro"/> is every manager's own pro from
    /// any source, so each is resolved once rather than queried per manager.
    /// </summary>
    public static GroupUnlock? Unlock(
        Group group,
        IEnumerable<Entitlement> groupEntitlements,
        IReadOnlySet<Guid> managersWithPro,
        Func<Guid, string> nameOf,
        DateTime utcNow)
    {
        // Only rows of this group that are still active count; a club pool sorts ahead of a group
        // pass, and among the same kind the earliest created wins, so the result stays stable when
        // several are bought.
        var pass = groupEntitlements
            .Where(e => e.GroupId == group.Id && IsActive(e, utcNow))
            .OrderBy(e => e.Kind == "club" ? 0 : 1)
            .ThenBy(e => e.CreatedAt)
            .FirstOrDefault();
        // The group's own purchase takes precedence over any manager's personal PRO, and the name
        // reported is that of the buyer, not of a manager.
        if (pass is not null)
            return new(pass.Kind, pass.UserId, nameOf(pass.UserId));

        // Managers are scanned in pool order, admins before co-admins and earlier joiners first,
        // so the first one holding PRO is the one credited.
        var manager = Managers(group).FirstOrDefault(m => managersWithPro.Contains(m.UserId));
        // Prefers the display name already loaded on the member and falls back to the lookup only
        // when the user is not loaded.
        return manager is null ? null : new("pro", manager.UserId, manager.User?.DisplayName ?? nameOf(manager.UserId));
    }

    /// <summary>
    /// Where an entitlement is managed, as something to open rather than to paste: the store's
    /// own page, the web checkout's link, or the support address when there is neither.
    /// </summary>
    public static string WhereToManage(Entitlement e) => e.Source switch
    {
        "app_store" => "https://apps.apple.com/account/subscriptions",
        "google_play" => e.ManageUrl
                         ?? "https://play.google.com/store/account/subscriptions",
        "microsoft_store" => "https://account.microsoft.com/services",
        "web" => e.CancelUrl ?? e.ManageUrl ?? "mailto:support@splitapp.example",
        _ => "mailto:support@splitapp.example",
    };
}

/// <summary>
/// What unlocks a group – the kind of entitlement, and who holds it.
/// </summary>
public sealed record GroupUnlock(string Kind, Guid ByUserId, string ByName);
