namespace PrivaVio.Core.Services;

/// <summary>
/// One plan of the catalogue: its kind, price in euros, billing interval,
/// whether it renews, where it applies and, optionally, how many months it runs.
/// </summary>
public sealed record PlanInfo(
    string Plan,
    string Kind,
    decimal PriceEur,
    string Interval,
    bool Recurring,
    bool WebOnly,
    bool PerGroup,
    int? DurationMonths);
