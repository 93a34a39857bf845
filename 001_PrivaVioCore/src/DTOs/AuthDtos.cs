/*
 * Positional records carrying the request and response values for sign-in, registration, email
 * verification, password reset and account deletion.
 */
namespace PrivaVio.Core.DTOs;

public record VerifyEmailRequest(string Token);
public record ResendVerificationRequest(string Email);
public record DeleteAccountRequest(string Password);

/// <summary>A signed-in session: the token and the user it belongs to.</summary>
public record LoginResponse(
    string Token,
    Guid UserId,
    string Email,
    string DisplayName,
    bool IsPremium,
    string PreferredLanguage,
    string PreferredCurrency,
    string? AvatarUrl = null);

public record LoginRequest(string Email, string Password);
/// <summary>
/// Language and Currency are nullable, so a registration may omit either.
/// </summary>
public record RegisterRequest(string Email, string Password, string DisplayName, string? Language, string? Currency);
public record ForgotPasswordRequest(string Email);
