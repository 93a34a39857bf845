/*
 * Immutable record for one wallet movement: Kind, Date, Amount, optional reference and CanDelete.
 */
namespace PrivaVio.Core.DTOs;

public record WalletMovementDto(
    string Kind,
    DateTime Date,
    decimal Amount,
    string? Description,
    Guid? ReferenceId,
    bool CanDelete);
