namespace PrivaVio.Core.DTOs;

/// <summary>An activity within a group: expenses can be linked to it.</summary>
public record ActivityDto(
    Guid Id,
    string Name,
    DateTime? Date,
    string? Notes,
    Guid CreatedByUserId,
    List<Guid> ParticipantIds,
    int ExpenseCount = 0,
    decimal Total = 0);

/// <summary>What one person paid and shared within an activity; Net is Paid minus Share.</summary>
public record ActivityPersonDto(Guid UserId, string Name, decimal Paid, decimal Share, decimal Net);

/// <summary>Creates an activity (POST) or replaces one (PUT); Date and Notes may stay empty.</summary>
public record SaveActivityRequest(string Name, DateTime? Date, string? Notes, List<Guid> ParticipantIds);

/// <summary>One activity with its totals per person and its expenses, in the group currency.</summary>
public record ActivitySummaryDto(ActivityDto Activity, string Currency, List<ActivityPersonDto> People, List<ExpenseSummaryDto> Expenses);
