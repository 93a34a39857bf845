using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// Retention rules: idle accounts go, the data they leave behind must not live forever.
/// One pure decision and one tombstone format, shared by the housekeeping job and the admin replay:
/// a replay is the same code path with a later clock.
public static class AccountRetention
{
    /// Inactive this long when nobody involved holds premium. Matches the store's data-retention promise.
    public static readonly TimeSpan InactiveAfter = TimeSpan.FromDays(730);

    /// Time to sign in and claim Pro, or export, after the warning.
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(90);

    /// Archived groups expire; left running they would keep PII indefinitely.
    public static readonly TimeSpan ArchivedGroupKeptFor = TimeSpan.FromDays(730);

    public const string DeletedEmailDomain = "@privavio.deleted";
    public const string DeletedDisplayName = "Deleted user";

    public static string DeletedEmail(Guid userId) => $"deleted-{userId:N}{DeletedEmailDomain}";

    public static bool IsDeleted(User user)
        => user.DeletedAt.HasValue || user.Email.EndsWith(DeletedEmailDomain, StringComparison.OrdinalIgnoreCase);

    /// Deleted accounts and group members stay out of marketing and out of re-deletion.
    public static bool IsLiveAccount(User user)
        => !user.IsManaged && !IsDeleted(user);

    /// Sign-in and spending both count: somebody is using the account either way.
    public static DateTime LastActivity(User user, DateTime? lastActiveDay)
    {
        var last = user.CreatedAt;
        if (user.LastLoginAt is { } signIn && signIn > last) last = signIn;
        if (lastActiveDay is { } spent && spent > last) last = spent;
        return last;
    }

    public static Action Decide(User user, DateTime? lastActiveDay, bool hasActivePurchase, DateTime utcNow)
    {
        if (!IsLiveAccount(user)) return Action.None;

        var last = LastActivity(user, lastActiveDay);

        if (user.InactivityWarningSentAt is { } warnedAt)
        {
            // Only activity since the warning cancels it; signing in a year ago proves nothing now.
            if (last > warnedAt) return Action.ClearWarning;

            // Premium during the grace period counts as a reply: never delete a paying customer's account.
            return hasActivePurchase
                ? Action.None
                : utcNow - warnedAt >= GracePeriod ? Action.Delete : Action.None;
        }

        return hasActivePurchase
            ? Action.None
            : utcNow - last >= InactiveAfter ? Action.Warn : Action.None;
    }

    /// Kept on the account row so the "warned 90 days ago" claim can be checked against the deletion.
    public static DateTime DeletionDate(DateTime warnedAt) => warnedAt.Add(GracePeriod).Date;

    public static bool ArchivedGroupExpired(Group group, DateTime utcNow)
        => group.IsArchived && group.ArchivedAt is { } at && utcNow - at >= ArchivedGroupKeptFor;

    public enum Action { None, Warn, Delete, ClearWarning }
}
