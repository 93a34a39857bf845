namespace PrivaVio.Core.DTOs;

/// <summary>A recipient of the overview e-mail that could not be reached.</summary>
public record OverviewEmailFailureDto(Guid UserId, string? Name, string? Error);

/// <summary>Outcome of sending the overview e-mail.</summary>
public record SendOverviewEmailResponse(
    int Sent,
    int Failed,
    List<OverviewEmailFailureDto> Failures,
    string? Message);

/// <summary>Request to create a shadow identity or place a new managed child for an existing account.</summary>
public record CreateManagedParticipantRequest(
    string DisplayName,
    string? ContactEmail = null,
    string? Language = null,
    string? Note = null,
    bool ContactConsent = false,
    Guid? ManagedByUserId = null,
    bool IgnoreExistingAccount = false);

/// <summary>Admin edits to a shadow or managed child.</summary>
public record UpdateManagedParticipantRequest(
    string? DisplayName = null,
    string? ContactEmail = null,
    string? Language = null,
    string? Note = null,
    bool ContactConsent = false,
    Guid? ManagedByUserId = null,
    bool? PayViaManager = null);

/// <summary>IBAN details recorded for a managed child.</summary>
public record ManagedPaymentDetailsRequest(string Iban, string? IbanHolderName = null);

/// <summary>Request to claim a managed child to an e-mail.</summary>
public record ClaimInviteRequest(string? Email = null);
