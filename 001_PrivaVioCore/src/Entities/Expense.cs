namespace PrivaVio.Core.Entities;

/// <summary>
/// An expense within a group. Participation lives in ExpenseParticipants — no participation row
/// means the user doesn't take part.
/// </summary>
public class Expense
{
    /// <summary>
    /// Amount is the expense total; participant shares divide it.
    /// </summary>
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public Guid PaidByUserId { get; set; }
    public Guid CreatedByUserId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Defaults to EUR when nothing else is set, independent of the group currency.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public string? Description { get; set; }
    /// <summary>
    /// Free-text Category sits beside CategoryId; the two can disagree, so prefer the foreign key
    /// when present.
    /// </summary>
    public string? Category { get; set; }
    public Guid? CategoryId { get; set; } // FK to ExpenseCategory
    public DateTime ExpenseDate { get; set; }
    public string? Notes { get; set; }
    public Guid? ActivityId { get; set; }
    /// <summary>Amount and currency as entered, when converted from a foreign currency.</summary>
    public decimal? OriginalAmount { get; set; }
    public string? OriginalCurrency { get; set; }
    /// <summary>True while the real amount is still to be filled in; EstimatedAmount holds the guess.</summary>
    public bool IsAmountPending { get; set; }
    public decimal? EstimatedAmount { get; set; }

    /// <summary>The allowance this expense was paid from, or null if paid outside it.</summary>
    public Guid? AllowanceId { get; set; }

    /// <summary>The linked allowance deduction entry, or null.</summary>
    public Guid? AllowanceEntryId { get; set; }
    /// <summary>
    /// Used to order expenses; freemium counts do not depend on it.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    public Group Group { get; set; } = null!;
    public User PaidByUser { get; set; } = null!; // payer
    public ExpenseCategory? ExpenseCategory { get; set; }
    public Activity? Activity { get; set; }
    /// <summary>
    /// Members with no row here take no part, rather than owing zero.
    /// </summary>
    public ICollection<ExpenseParticipant> Participants { get; set; } = new List<ExpenseParticipant>();
}
