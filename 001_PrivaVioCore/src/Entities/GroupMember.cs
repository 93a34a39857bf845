namespace PrivaVio.Core.Entities;

public enum GroupRole
{
    /// <summary>
    /// Declared lowest to highest, so the underlying values order the roles by rank.
    /// </summary>
    Member,
    CoAdmin,
    Admin,
    Owner,
    Administrator = Admin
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
    public bool IsActive { get; set; } = true;
    public string Status { get; set; } = "active"; // active, left
    public bool IsSharedAccount { get; set; }
    /// <summary>For a managed participant: the administrator who manages them.</summary>
    public Guid? ManagedByUserId { get; set; }
    public bool PayViaManager { get; set; }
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
