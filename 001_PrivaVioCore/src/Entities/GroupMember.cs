namespace PrivaVio.Core.Entities;

public enum GroupRole
{
    /// <summary>
    /// Declared lowest to highest, so the underlying values order the roles by rank.
    /// </summary>
    Member,
    Admin,
    Owner
}

/// <summary>
/// A user's membership in a group. Managed participants (IsManaged users added by an admin for
/// people without an account) are recorded here like registered members.
/// </summary>
public class GroupMember
{
    public Guid GroupId { get; set; }
    public Guid UserId { get; set; }
    public GroupRole Role { get; set; } // Owner, Admin, Member
    public DateTime JoinedAt { get; set; }
    public Guid? AddedBy { get; set; }
    /// <summary>
    /// Only managed participants have a claim code; it matches GetMemberByClaimCodeAsync.
    /// </summary>
    public string? ClaimCode { get; set; }          // NULL for normal members
    public string? ClaimCodeResult { get; set; }
    public DateTime? ClaimCodeCreatedAt { get; set; }
    public Group Group { get; set; } = null!;
    public User User { get; set; } = null!;
}
