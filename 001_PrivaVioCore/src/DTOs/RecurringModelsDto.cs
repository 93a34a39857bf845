/*
 * Records that carry a group's recurring series, allowances and shared wallets to callers, along
 * with the limits that say whether more may be added.
 */
namespace PrivaVio.Core.DTOs;

/// <summary>
/// The CanAdd flags are stored as given and are not derived from the counts or caps inside this
/// record.
/// </summary>
public record RecurringLimitsDto(
    bool Unlimited,
    int ActiveSeries,
    int MaxFreeSeries,
    int ActiveAllowances,
    int MaxFreeAllowances,
    bool CanAddSeries,
    bool CanAddAllowance);

public record RecurringOverviewDto(
    Guid GroupId,
    string Currency,
    List<RecurringSeriesDto> Series,
    List<AllowanceDto> Allowances,
    List<WalletDto> SharedAccounts,
    RecurringLimitsDto Limits,
    bool CanManageAllowances);

public record SharedAccountRequest(bool IsSharedAccount);

public record WalletDto(
    Guid GroupId,
    Guid UserId,
    string Name,
    string Kind,
    string Currency,
    DateTime? Since,
    decimal Received,
    decimal Spent,
    decimal Balance,
    List<WalletMovementDto> Movements);
