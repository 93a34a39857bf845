namespace PrivaVio.Core.Entities;

/// <summary>A bought gift code; Status is one of GiftStatuses.</summary>
public class GiftCode
{
    public string Status { get; set; } = GiftStatuses.Pending;
    public DateTime? ExpiresAt { get; set; }
}
