namespace PrivaVio.Core.Entities;

/// <summary>
/// One member's split of one expense — a row exists only for members who take part.
/// </summary>
public class ExpenseParticipant
{
    /// <summary>
    /// One row per expense and user; a duplicate pair would count one member twice.
    /// </summary>
    public Guid ExpenseId { get; set; }
    public Guid UserId { get; set; }

    /// <summary>Relative split weight (typically 1.0). The share is this over the participants' total shares.</summary>
    public decimal Shares { get; set; }

    /// <summary>
    /// Amount this participant actually paid toward the expense. NULL means "use the fair share".
    /// </summary>
    public decimal? AmountPaid { get; set; }

    /// <summary>
    /// Role is a plain string; only "participant" and "payer" are used.
    /// </summary>
    public string Role { get; set; } = "participant"; // "participant", "payer"

    public Expense Expense { get; set; } = null!;
    public User User { get; set; } = null!;
}
