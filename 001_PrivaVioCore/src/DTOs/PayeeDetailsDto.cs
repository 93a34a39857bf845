namespace PrivaVio.Core.DTOs;

/// <summary>
/// Iban is null when the payee gave none, while IbanHolderName is never null but may be empty, so
/// check both separately.
/// </summary>
public record PayeeDetailsDto(
    Guid UserId,
    string DisplayName,
    string? Iban,                  // null if not provided
    string IbanHolderName,         // may be empty
    bool IsManaged = false,
    string? ManagedByName = null,
    string? PaidViaName = null,
    string? PaymentLink = null
);
