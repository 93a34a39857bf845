namespace PrivaVio.Core.DTOs;
public record CreateGroupRequest(string Name, string Description, string? Currency = null, string? Kind = null, DateTime? StartDate = null, DateTime? EndDate = null, decimal? Budget = null);

/// <summary>
/// Currency is required here, unlike at creation; SetPeriodAndBudget says whether the period and
/// budget apply.
/// </summary>
public record UpdateGroupRequest(
    string Name,
    string Description,
    string Currency,
    string? Kind = null,
    bool SetPeriodAndBudget = false,
    DateTime? StartDate = null,
    DateTime? EndDate = null,
    decimal? Budget = null,
    bool? AllowClaimFromLink = null);

/// <summary>Joins a group by invite code, optionally taking one of its open spots.</summary>
public record JoinGroupRequest(string Code, Guid? SpotId);
