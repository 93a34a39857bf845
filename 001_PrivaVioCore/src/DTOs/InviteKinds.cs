/*
 * String values telling a group invite apart from a claim invite.
 */
namespace PrivaVio.Core.DTOs;

public static class InviteKinds
{
    public const string Group = "group";
    public const string Claim = "claim";
}
