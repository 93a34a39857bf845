namespace PrivaVio.Core.Constants;

/// <summary>The kinds a group can be; "general" is the default and the fallback.</summary>
public static class GroupKinds
{
    public const string General = "general";

    public static readonly IReadOnlyList<string> All =
        [General, "trip", "household", "family", "team", "club", "work"];

    /// <summary>A known kind as is; null, blank or unknown values become "general".</summary>
    public static string Normalize(string? kind)
    {
        var value = kind?.Trim().ToLowerInvariant();
        return value is not null && All.Contains(value) ? value : General;
    }
}
