namespace PrivaVio.Core.Services;

public interface IFreemiumValidator
{
    /// <summary>
    /// Checks if a group can accept another user
    /// </summary>
    Task<bool> CanAddUserToGroupAsync(Guid groupId);

    /// <summary>
    /// Checks if an expense can be added to a group
    /// </summary>
    Task<bool> CanCreateTransactionInGroupAsync(Guid groupId);

    /// <summary>
    /// Validates all freemium limits for a group
    /// </summary>
    /// <returns>Success flag and error message if validation fails</returns>
    Task<(bool Success, string? ErrorMessage)> ValidateGroupLimitsAsync(Guid groupId);
}
