using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Interfaces;

public interface IUserRepository
{
    /// <summary>User whose password-reset token hashes to this value.</summary>
    Task<User?> GetByPasswordResetHashAsync(string tokenHash);
    Task<User?> GetByIdAsync(Guid id);
    Task<User?> GetByEmailAsync(string email);
    /// <summary>Account linked to a Google `sub`.</summary>
    Task<User?> GetByGoogleSubjectAsync(string subject);
    Task<User> CreateAsync(User user);
    Task UpdateAsync(User user);
    Task<int> GetUserCountForGroupAsync(Guid groupId); // for freemium validation
    /// <summary>
    /// Premium status lifts the freemium limits.
    /// </summary>
    Task<bool> IsPremiumAsync(Guid userId);

    /// <summary>User for the given opt-out token; null for unknown tokens.</summary>
    Task<User?> GetByOptOutTokenAsync(string token);

    /// <summary>User for the given email-verification token; null for unknown tokens.</summary>
    Task<User?> GetByEmailVerificationTokenAsync(string token);
}
