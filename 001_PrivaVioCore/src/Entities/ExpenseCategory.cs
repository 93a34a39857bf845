namespace PrivaVio.Core.Entities;

/// <summary>
/// Group-scoped expense category. SystemKey marks built-in seeded categories; null = user-created.
/// </summary>
public class ExpenseCategory
{
    /// <summary>
    /// Categories belong to one group and are not shared across groups.
    /// </summary>
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public string? SystemKey { get; set; } // null = user-created
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Archived categories keep their id so old expenses still resolve them.
    /// </summary>
    public DateTime? ArchivedAt { get; set; } // hidden from pickers after, never deleted
}
