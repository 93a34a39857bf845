/*
 * A positional record that carries one group's detail view: its settings, the current user's role,
 * members, recent expenses, balances and optional extras.
 */
namespace PrivaVio.Core.DTOs;

/// <summary>
/// Only the first eleven parameters are required; the optional lists default to null rather than
/// empty, the counts and TotalSpent default to zero, Kind defaults to "general", and
/// AllowClaimFromLink defaults to true.
/// </summary>
public record GroupDetailDto(
    Guid Id,
    string Name,
    string? Description,
    string Currency,
    DateTime CreatedAt,
    bool IsArchived,
    string InviteCode,
    string? CurrentUserRole,
    List<GroupMemberDto> Members,
    List<ExpenseSummaryDto> RecentExpenses,
    List<BalanceDto> Balances,
    string? ImageUrl = null,
    List<ExpenseCategoryDto>? Categories = null,
    List<GroupMemberDto>? ArchivedParticipants = null,
    string Kind = "general",
    DateTime? StartDate = null,
    DateTime? EndDate = null,
    decimal? Budget = null,
    decimal TotalSpent = 0,
    int ExpenseCount = 0,
    List<ActivityDto>? Activities = null,
    int OpenDisputesForMe = 0,
    int PaymentsToConfirm = 0,
    Guid? PreviousGroupId = null,
    GroupLimitsDto? Limits = null,
    bool AllowClaimFromLink = true,
    int PendingAmountCount = 0);
