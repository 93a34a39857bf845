using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Interfaces;

public interface IGroupRepository
{
    Task<Group?> GetByIdAsync(Guid id);
    Task<Group?> GetByIdWithMembersAsync(Guid id); 
    Task<Group?> GetByInviteCodeAsync(string inviteCode);
    Task<List<Group>> GetUserGroupsAsync(Guid userId);
    Task<Group> CreateAsync(Group group);
    Task UpdateAsync(Group group);
    Task DeleteAsync(Guid id);
    Task<bool> IsUserMemberAsync(Guid groupId, Guid userId);
    Task<GroupRole?> GetUserRoleAsync(Guid groupId, Guid userId);
    /// <summary>
    /// The number of groups a user is in, checked against the free-tier limit.
    /// </summary>
    Task<int> GetGroupCountForUserAsync(Guid userId); // for premium check

    /// <summary>Looks up a managed participant's membership row by claim code; null if none matches.</summary>
    Task<GroupMember?> GetMemberByClaimCodeAsync(string claimCode);

    /// <summary>True iff the user has any expense or settlement activity in the group.</summary>
    Task<bool> HasActivityInGroupAsync(Guid groupId, Guid userId);

    /// <summary>Counts the user's expenses and settlements in the group.</summary>
    Task<(int Expenses, int Settlements)> CountActivityInGroupAsync(Guid groupId, Guid userId);

    /// <summary>
    /// Adds a managed participant: the managed user row together with its GroupMember row.
    /// </summary>
    Task AddManagedParticipantAsync(User participant, GroupMember membership);

    /// <summary>Deletes a managed participant from the group.</summary>
    Task DeleteManagedParticipantAsync(Guid groupId, Guid participantUserId);

    /// <summary>
    /// Moves a managed participant's activity onto the claiming account.
    /// </summary>
    Task ClaimManagedParticipantAsync(Guid groupId, Guid participantUserId, Guid accountUserId);
}
