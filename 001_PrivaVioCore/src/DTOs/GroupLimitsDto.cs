/*
 * Immutable record reporting a group's member and expense counts against their caps, plus unlock
 * details.
 */
namespace PrivaVio.Core.DTOs;

public record GroupLimitsDto(
    bool Unlimited,
    string? UnlockKind,
    string? UnlockedByName,
    Guid? UnlockedByUserId,
    int Members,
    int MaxMembers,
    int Expenses,
    int MaxExpenses,
    bool NearExpenseLimit);
