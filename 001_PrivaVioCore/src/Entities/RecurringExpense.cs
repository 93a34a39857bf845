namespace PrivaVio.Core.Entities;

// Why a recurring expense rule is paused.
public static class RecurringPauseReasons
{
    /// <summary>
    /// Stored reason strings; Manual is a user pause, the others are set by limits, departures or
    /// archiving.
    /// </summary>
    public const string Manual = "manual";
    public const string LimitExpenses = "limit_expenses";
    public const string MemberLeft = "member_left";
    public const string Archived = "archived";
}

/// <summary>
/// Schedule and template for an expense that is created repeatedly in a group.
/// </summary>
public class RecurringExpense
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// TemplateJson holds the expense template, parsed with System.Text.Json.
    /// </summary>
    public string TemplateJson { get; set; } = null!;
    public string Schedule { get; set; } = null!;
    public DateTime ValidFrom { get; set; }
    /// <summary>
    /// Null until the first expense is created from this rule.
    /// </summary>
    public DateTime? LastInstantiatedAt { get; set; }
    public bool IsActive { get; set; }
    public string? PausedReason { get; set; }
    public DateTime CreatedAt { get; set; }
}
