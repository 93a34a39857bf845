/*
 * Immutable records with value equality that carry a user's profile and the payloads for changing
 * its payment, profile, password, preference and Google sign-in details.
 */
namespace PrivaVio.Core.DTOs;

/// <summary>
/// Callers may omit the trailing parameters, which then get null, true for IsEmailVerified and
/// HasPassword, and false for HasGoogle.
/// </summary>
public record UserDto(
    Guid Id,
    string Email,
    string DisplayName,
    bool IsPremium,
    DateTime? PremiumExpiresAt,
    string PreferredLanguage,
    string PreferredCurrency,
    string? AvatarUrl = null,
    string? Iban = null,
    string? IbanHolderName = null,
    bool IsEmailVerified = true,
    string? PaymentLink = null,
    bool HasPassword = true,
    bool HasGoogle = false);

public record UpdatePaymentLinkRequest(string? PaymentLink);

public record UpdatePaymentDetailsRequest(string? Iban, string? IbanHolderName);

public record UpdateProfileRequest(string DisplayName);

public record GoogleCompleteRequest(string Code, string State, string? CodeVerifier = null);

public record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public record UpdatePreferencesRequest(string PreferredLanguage, string PreferredCurrency);
