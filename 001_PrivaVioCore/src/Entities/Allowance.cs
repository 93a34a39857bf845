namespace PrivaVio.Core.Entities;

/// <summary>Pocket money for a child in a group; its entries are booked as settlements.</summary>
public class Allowance
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public Guid ChildUserId { get; set; }
    public Guid CreatedByUserId { get; set; }
}
