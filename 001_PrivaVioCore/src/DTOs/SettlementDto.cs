namespace PrivaVio.Core.DTOs;

/// <summary>
/// A recorded payment between two members. Status is "reported", "confirmed" or "rejected";
/// AllowanceKind is set on pocket-money rows.
/// </summary>
public record SettlementDto(
    Guid Id,
    Guid FromUserId,
    string FromUserName,
    Guid ToUserId,
    string ToUserName,
    decimal Amount,
    string Currency,
    DateTime SettlementDate,
    string Status,
    string? Notes = null,
    Guid? CreatedByUserId = null,
    string? CreatedByUserName = null,
    string? PaymentMethod = null,
    DateTime? UpdatedAt = null,
    string? RejectReason = null,
    string? AllowanceKind = null);
