using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

public interface IAuthService
{
    /// <param name="preferredLanguage">The client's current language at registration; null keeps the default.</param>
    /// <param name="preferredCurrency">The client's current currency at registration; null keeps the default.</param>
    /// <returns>Success flag, error message and user info</returns>
    Task<(bool Success, string? Error, User? User, string? SignupHint)> RegisterAsync(string email, string password, string displayName, string? preferredLanguage = null, string? preferredCurrency = null);

    /// <summary>
    /// Creates or links a local account from a Google Sign-In.
    /// </summary>
    Task<(bool Success, string? Error, User? User, bool NeedSetPassword, string? SignupHint)> SignInWithGoogleAsync(string subject, string email, bool emailVerified, string? name, string? preferredLanguage);

    /// <summary>
    /// Authenticates user and returns success flag, error message and user info on success
    /// </summary>
    /// <returns>Success flag, error message and user info</returns>
    Task<(bool Success, string? Error, User? User, string? SignupHint)> LoginAsync(string email, string password);

    /// <summary>
    /// Generates a token for an authenticated user
    /// </summary>
    string GenerateToken(Guid userId, string email);

    /// <summary>
    /// Changes a user's password by verifying the current password before hashing the new one
    /// </summary>
    /// <returns>Success flag and an error message on failure</returns>
    Task<(bool Success, string? Error)> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword);

    /// <summary>
    /// Updates a user's display name.
    /// </summary>
    /// <returns>Success flag and updated user</returns>
    Task<(bool Success, User? User, string? SignupHint)> UpdateProfileAsync(Guid userId, string? displayName);

    /// <summary>
    /// Updates the user's editable preferences (language, currency).
    /// </summary>
    /// <returns>Success flag and updated user</returns>
    Task<(bool Success, User? User, string? SignupHint)> UpdatePreferencesAsync(Guid userId, string? language, string? currency);

    /// <summary>Maps a User entity to its UserDto response shape.</summary>
    UserDto ToUserDto(User user);
    /// <summary>Maps a User entity to its LoginResponse wrapper.</summary>
    LoginResponse ToLoginResponse(string token, User user);
}
