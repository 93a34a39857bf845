namespace PrivaVio.Core.Entities;

/// <summary>
/// One member's split of one expense — a row exists only for members who take part.
/// </summary>
public class ExpenseParticipant
{
    /// <summary>
    /// One row per expense and user; a duplicate pair would count one member twice.
    /// </summary>
    public Guid Id { get; set; }
    public Guid ExpenseId { get; set; }
    public Guid UserId { get; set; }

    /// <summary>The participant's part of the amount, in the expense currency.</summary>
    public decimal Share { get; set; }
    /// <summary>True for an equal split; Weight is the relative split weight when one was given.</summary>
    public bool IsEqual { get; set; } = true;
    public decimal? Weight { get; set; }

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
