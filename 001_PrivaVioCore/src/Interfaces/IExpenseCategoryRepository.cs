/*
 * Data access contract for group-scoped expense categories, covering listing by group, lookup by
 * id, creation, updates, counting per group, and seeding a group's localized built-in defaults.
 */
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Interfaces;

public interface IExpenseCategoryRepository
{
    Task<List<ExpenseCategory>> GetByGroupAsync(Guid groupId, bool includeArchived = false);
    Task<ExpenseCategory?> GetByIdAsync(Guid id);
    Task<ExpenseCategory> CreateAsync(ExpenseCategory category);
    Task UpdateAsync(ExpenseCategory category);
    Task<int> CountForGroupAsync(Guid groupId);

    /// <summary>
    /// Seeds the localized system categories for a group.
    /// </summary>
    Task SeedDefaultsAsync(Guid groupId, string languageCode);
}
