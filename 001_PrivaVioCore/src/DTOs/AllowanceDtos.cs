namespace PrivaVio.Core.DTOs;

/// <summary>
/// Response returned by the create-recurring endpoint. Carries the new
/// series together with the ids of its first expense and first settlement,
/// when those exist.
/// </summary>
public record CreateRecurringResponse(
    RecurringSeriesDto Series,
    Guid?              FirstExpenseId,
    Guid?              FirstSettlementId);

/// <summary>
/// EndDate, giver fields and Note are optional and default to null when the caller leaves them out.
/// </summary>
public record CreateAllowanceRequest(
    Guid   ChildUserId,
    decimal Amount,
    string Frequency,
    int    Interval,
    DateTime  StartDate,
    DateTime? EndDate = null,
    Guid? GivenByUserId = null,
    string? Note = null,
    List<Guid>? GiverUserIds = null);

/// <summary>
/// A null EndDate cannot tell "leave unchanged" apart from "remove", so ClearEndDate carries the
/// removal explicitly. Nullable fields left at null are omitted from the update.
/// </summary>
public record UpdateAllowanceRequest(
    decimal?  Amount        = null,
    string?   Frequency     = null,
    int?      Interval      = null,
    DateTime? EndDate       = null,
    bool      ClearEndDate  = false,
    bool?     IsPaused      = null,
    Guid?     GivenByUserId = null,
    string?   Note          = null,
    List<Guid>? GiverUserIds = null,
    DateTime? StartDate     = null);

/// <summary>
/// Date is optional; Kind is a free-form string, not an enum.
/// </summary>
public record AllowanceEntryRequest(
    string    Kind,
    decimal   Amount,
    DateTime? Date = null,
    string?   Note = null);
