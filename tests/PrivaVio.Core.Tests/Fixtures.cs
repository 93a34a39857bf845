/*
 * Static builders that wire up small entity graphs for the tests. Each user gets a new Guid and an
 * email made from the lowercased name, each member points back to its user, and each expense
 * splits its amount evenly over the given sharers. Code extracts the "code" property by
 * serialising an error object to JSON.
 */
using System.Text.Json;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Tests;

/// <summary>Small builders for the entities the tests feed the library.</summary>
internal static class Fixtures
{
    public static User User(string name, bool managed = false, string? iban = null) =>
        new() { Id = Guid.NewGuid(), DisplayName = name, Email = name.ToLowerInvariant() + "@example.com", IsManaged = managed, Iban = iban };

    public static GroupMember Member(User user, GroupRole role = GroupRole.Member, bool active = true) =>
        new() { UserId = user.Id, User = user, Role = role, IsActive = active, Status = active ? "active" : "left" };

    public static Group Group(string name, params GroupMember[] members) =>
        new() { Id = Guid.NewGuid(), Name = name, Members = members.ToList() };

    public static Expense Expense(User payer, decimal amount, DateTime date, params User[] sharers)
    {
        // The payer is also recorded as creator, and CreatedAt equals the expense date.
        var e = new Expense { Id = Guid.NewGuid(), PaidByUserId = payer.Id, PaidByUser = payer, CreatedByUserId = payer.Id,
            Amount = amount, ExpenseDate = date, CreatedAt = date };
        // Each share is amount divided by the sharer count, e.g. 90 over three gives 30. It is not
        // rounded to cents, so 10 over three gives 3.333…. With no sharers the loop never runs, so
        // no division happens.
        foreach (var u in sharers)
            e.Participants.Add(new ExpenseParticipant { UserId = u.Id, User = u, Share = amount / sharers.Length, IsEqual = true });
        return e;
    }

    /// <summary>The "code" field of the error objects the rules return, as the API would serialise it.</summary>
    public static string? Code(object? error) =>
        error is null ? null : JsonSerializer.SerializeToElement(error).GetProperty("code").GetString();
}
