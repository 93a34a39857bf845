namespace PrivaVio.Core.DTOs;

/// <summary>
/// Reason is non-nullable; callers must always supply rejection text.
/// </summary>
public record RejectSettlementRequest(string Reason);
/// <summary>
/// Notes defaults to null, so omitting it still binds.
/// </summary>
public record UpdateSettlementRequest(decimal Amount, string? Notes = null);
/// <summary>
/// Records a payment from FromUserId to ToUserId; PaymentMethod is e.g. "transfer".
/// </summary>
public record CreateSettlementRequest(Guid GroupId, Guid ToUserId, decimal Amount, string? Notes = null,
    string? PaymentMethod = null, Guid? FromUserId = null);
