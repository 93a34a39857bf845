using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>Pure rules for non-user participants.
/// No database access, no side effects: the caller passes the authorization data
/// (who manages) as values.</summary>
public static class ParticipantRules
{
    public const string PlaceholderDomain = "participants.privavio.invalid";
    public const int MaxNameLength = 100;
    public const int MaxNoteLength = 200;

    public static string PlaceholderEmail(Guid userId) => $"managed-{userId:N}@{PlaceholderDomain}";

    /// <summary>
    /// The "@" prefix keeps an address whose domain merely ends in the same text from matching.
    /// </summary>
    public static bool IsPlaceholderEmail(string? email)
        => email is not null && email.EndsWith("@" + PlaceholderDomain, StringComparison.OrdinalIgnoreCase);

    /// <summary>A random 192-bit link token, as lowercase hex: 48 characters.</summary>
    public static string NewOptOutToken()
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// False for a null member or a member without a loaded User.
    /// </summary>
    public static bool IsManaged(GroupMember? member) => member?.User?.IsManaged == true;

    /// <summary>Owners and administrators may act for participants of a managed group.</summary>
    public static bool IsAdmin(GroupMember? member)
        => member is { IsActive: true, Role: GroupRole.Owner or GroupRole.Administrator };

    /// <summary>The member who manages a participant: the administrator that created them,
    /// else the first active owner (transition rule).</summary>
    public static GroupMember? EffectiveManager(Group group, GroupMember participant)
    {
        if (!IsManaged(participant)) return null;
        // The creator counts only while active and a real user; otherwise the first active owner
        // in Members order is used, and null if there is none.
        return group.Members.FirstOrDefault(m => m.IsActive && m.User != null
                                                 && !m.User.IsManaged
                                                 && m.UserId == participant.ManagedByUserId)
            ?? group.Members.FirstOrDefault(m => m.IsActive && m.Role == GroupRole.Owner);
    }

    /// <summary>Who may press the link, help the participant and speak in their name.</summary>
    public static bool CanActFor(Group group, Guid actorUserId, Guid targetUserId)
    {
        // An actor must be an active member and not a managed participant, since such participants
        // cannot act for anyone.
        var actor = group.Members.FirstOrDefault(m => m.UserId == actorUserId && m.IsActive);
        if (actor is null || actor.User?.IsManaged == true) return false;

        // Acting for oneself is allowed before any managed check.
        if (actorUserId == targetUserId) return true;

        // The target need not be active, so an inactive managed participant can still be acted
        // for.
        var target = group.Members.FirstOrDefault(m => m.UserId == targetUserId);
        // Only managed participants can be acted for by others; a real user can never be.
        if (!IsManaged(target)) return false;

        if (IsAdmin(actor)) return true;

        // Target is non-null here because IsManaged returned true.
        var manager = EffectiveManager(group, target!);
        return manager?.UserId == actorUserId;
    }
}
