namespace PrivaVio.Core.Entities;

/// <summary>An activity within a group (an outing, a trip day); expenses can be linked to it.</summary>
public class Activity
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = null!;
    public string? Notes { get; set; }
}
