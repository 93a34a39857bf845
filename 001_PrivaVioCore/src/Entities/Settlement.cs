namespace PrivaVio.Core.Entities;

public class Settlement
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    /// <summary>
    /// FromUser pays ToUser; the amount is positive in that direction.
    /// </summary>
    public Guid FromUserId { get; set; }      // who paid
    public Guid ToUserId { get; set; }        // who receives
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "EUR";
    public DateTime CreatedAt { get; set; }
    public string? Notes { get; set; }
    public DateTime SettlementDate { get; set; }
    public Guid CreatedByUserId { get; set; }
    /// <summary>"reported", "confirmed" or "rejected"; see SettlementStatus.</summary>
    public string Status { get; set; } = "reported";
    public DateTime? StatusChangedAt { get; set; }
    // Pocket-money rows: the allowance, the entry kind and the booking that made them
    public Guid? AllowanceId { get; set; }
    public string? AllowanceKind { get; set; }
    public Guid? AllowanceBookingId { get; set; }
    // Per-side confirmation state
    public bool FromConfirmed { get; set; }
    public DateTime? FromConfirmedAt { get; set; }
    public bool ToConfirmed { get; set; }
    public DateTime? ToConfirmedAt { get; set; }
    // The transfer was rejected (never received)
    public bool IsRejected { get; set; }
    public Group Group { get; set; } = null!;
    public User FromUser { get; set; } = null!;
    public User ToUser { get; set; } = null!;
}
