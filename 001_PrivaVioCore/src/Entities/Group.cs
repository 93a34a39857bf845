namespace PrivaVio.Core.Entities;

/// <summary>
/// A group of members sharing expenses.
/// </summary>
public class Group
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string Currency { get; set; } = "EUR";
    public string Kind { get; set; } = "general";
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public decimal? Budget { get; set; }
    public bool IsArchived { get; set; }
    public DateTime? ArchivedAt { get; set; }
    /// <summary>
    /// Controls whether the payer may change shares that are already fully paid.
    /// </summary>
    public bool PayerCanEditFullyPaidShares { get; set; }

    /// <summary>
    /// Latest invite-code plaintext, kept so the owner/admin UI can show it again without
    /// rotating the stored hash.
    /// </summary>
    public string? InviteCode { get; set; }
    /// <summary>
    /// Only the hash is needed to match codes; InviteCode may be null while the hash is set.
    /// </summary>
    public string InviteCodeHash { get; set; } = null!;
    public DateTime InviteCodeCreatedAt { get; set; }
    /// <summary>
    /// Null means the invite code does not expire.
    /// </summary>
    public DateTime? InviteCodeExpiresAt { get; set; }
    /// <summary>
    /// A string user id, unlike the Guid ids used elsewhere.
    /// </summary>
    public string CreatedBy { get; set; } = null!; // user id
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Non-null while the group is paused by moderation; records when the pause began.
    /// </summary>
    public DateTime? ModerationPausedAt { get; set; }

    public ICollection<GroupMember> Members { get; set; } = new List<GroupMember>();
}
