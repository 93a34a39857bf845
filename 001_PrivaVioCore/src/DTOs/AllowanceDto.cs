/*
 * Immutable record carrying one allowance: amount and currency, Frequency with Interval, schedule
 * dates, pause and active flags, and Balance.
 */
namespace PrivaVio.Core.DTOs;

/// <summary>
/// GiverUserIds defaults to null, so callers may omit it.
/// </summary>
public record AllowanceDto(
    Guid Id,
    Guid GroupId,
    Guid ChildUserId,
    string ChildName,
    Guid GivenByUserId,
    string GivenByName,
    decimal Amount,
    string Currency,
    string Frequency,
    int Interval,
    DateTime StartDate,
    DateTime? EndDate,
    DateTime? NextDate,
    bool IsPaused,
    bool IsActive,
    DateTime? EndedAt,
    string? Note,
    decimal Balance,
    bool CanManage,
    List<Guid>? GiverUserIds = null);
