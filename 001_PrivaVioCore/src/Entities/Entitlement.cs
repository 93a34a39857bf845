/*
 * Models what a purchase grants as an Entitlement row, with its kind, source and status held as
 * plain strings drawn from the three constant classes declared alongside it.
 */
namespace PrivaVio.Core.Entities;

public static class EntitlementKinds
{
    public const string GroupPass = "group_pass";
    public const string Pro = "pro";
    public const string Club = "club";
}

public static class EntitlementSources
{
    public const string Web = "web";
    public const string AppStore = "app_store";
    public const string GooglePlay = "google_play";
    public const string MicrosoftStore = "microsoft_store";
    public const string Manual = "manual"; // admin grant
    public const string Gift = "gift";
}

public static class EntitlementStatuses
{
    public const string Active = "active";
    public const string Canceled = "canceled";
    public const string PastDue = "past_due";
    public const string Expired = "expired";
    public const string Refunded = "refunded";
}

/// <summary>
/// What a purchase grants: a personal PRO (Kind pro), or a group's pass or club pool (GroupId set).
/// </summary>
public class Entitlement
{
    public Guid UserId { get; set; }
    public Guid? GroupId { get; set; }
    /// <summary>
    /// Kind and Source start null despite their non-nullable types, so every creator must assign
    /// both.
    /// </summary>
    public string Kind { get; set; } = null!;
    public string Source { get; set; } = null!;
    /// <summary>
    /// New entitlements start active unless another status is assigned.
    /// </summary>
    public string Status { get; set; } = EntitlementStatuses.Active;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null means no expiry time is recorded.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public string? ManageUrl { get; set; }
    public string? CancelUrl { get; set; }
}
