/*
 * Wraps an ExpenseSummaryDto for a list row: description, payer and category icon read through to
 * Source, all other texts are preformatted at creation, and the Has flags let the view hide empty
 * parts.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;

namespace PrivaVio.MAUI.Models;

public sealed class ExpenseRow
{
    public required ExpenseSummaryDto Source { get; init; }
    public Guid GroupId { get; init; }
    public string GroupName { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
    public string DateText { get; init; } = string.Empty;
    public string CategoryText { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string MetaText { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    /// <summary>
    /// Default colour when the creator leaves StatusColor unset.
    /// </summary>
    public Color StatusColor { get; init; } = Brand.CoralPressed;

    public string Description => Source.Description;
    public string PaidBy => Source.PaidByUserName;
    public bool HasCategory => !string.IsNullOrWhiteSpace(CategoryText);
    public string Icon => Icons.ForCategory(Source.Category);
    public bool HasMeta => !string.IsNullOrWhiteSpace(MetaText);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);
    /// <summary>
    /// A non-null value marks the row as pending; IsPending reflects only this, not StatusText.
    /// </summary>
    public Guid? PendingId { get; init; }
    public bool IsPending => PendingId.HasValue;
}
