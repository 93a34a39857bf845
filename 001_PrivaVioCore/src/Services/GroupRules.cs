namespace PrivaVio.Core.Services;

using PrivaVio.Core.Entities;

/// <summary>
/// Small rules that aren't tied to one entity: who's in a group by default, and how planning periods behave.
/// </summary>
public static class GroupRules
{
    /// Real accounts in a group (not former or pending). New events and expenses include them all by default.
    public static List<Guid> DefaultParticipantIds(Group group)
        => group.Members.Where(m => m.IsActive && m.Status == "active" && !m.IsSharedAccount).Select(m => m.UserId).Distinct().ToList();

    /// A planning period: end can't be before start, dates are compared as whole days, and the budget has a sane ceiling.
    public static string? ValidatePeriodAndBudget(DateTime? start, DateTime? end, decimal? budget)
    {
        // Both dates are cut to whole days first, so an end later in the day before the start
        // still fails, and an end earlier on the same day passes. A missing date skips this check.
        if (start != null && end != null && end.Value.Date < start.Value.Date) return "The end date must be on or after the start date.";
        // A null budget means none was set, and it passes every check here, including the ceiling
        // below.
        if (budget is < 0)          return "The budget can't be negative.";
        if (budget > MaxBudget)     return "The budget is too large.";
        return null;
    }

    /// Dates without a meaningful time, stored as UTC midnight so nothing shifts with the server's zone.
    public static DateTime? AsDate(DateTime? value)
        => value is null ? null : DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Utc);

    /// The owner may grant or revoke a member's admin access. Pure policy for one change.
    public static string? CheckRoleChange(GroupMember actor, GroupMember target, string newRole)
    {
        // Checks run in order and the first failure wins, so an owner who targets themselves gets
        // the self-change message rather than the ownership one.
        if (actor.Role != GroupRole.Owner) return "Only the owner can change roles.";
        if (target.UserId == actor.UserId) return "You can't change your own role.";
        // A target whose User isn't loaded counts as not managed.
        if (target.User?.IsManaged ?? false) return "People without the app can't get a role.";
        if (target.Role == GroupRole.Owner) return "Transfer ownership instead.";
        // Matching is exact and case-sensitive, so "admin" or "Owner" are rejected here.
        if (newRole is not ("Member" or "Admin")) return "Role must be Member or Admin.";
        return null;
    }

    /// A budget is a planning note, not exact money; a generous ceiling keeps a typo from looking absurd.
    public const decimal MaxBudget = 10_000_000m;
}
