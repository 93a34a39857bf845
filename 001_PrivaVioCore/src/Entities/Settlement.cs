namespace PrivaVio.Core.Entities;

public class Settlement
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    /// <summary>
    /// FromUser pays ToUser; the amount is positive in that direction.
    /// </summary>
    public Guid FromUser { get; set; }      // who paid
    public Guid ToUser { get; set; }        // who receives
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "EUR";
    public DateTime CreatedAt { get; set; }
    public string? Note { get; set; }
    // Per-side confirmation state
    public bool FromConfirmed { get; set; }
    public DateTime? FromConfirmedAt { get; set; }
    public bool ToConfirmed { get; set; }
    public DateTime? ToConfirmedAt { get; set; }
    // The transfer was rejected (never received)
    public bool IsRejected { get; set; }
    public Group Group { get; set; } = null!;
    public User FromUserNav { get; set; } = null!;
    public User ToUserNav { get; set; } = null!;
}
