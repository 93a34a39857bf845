/*
 * Wraps an ActivityDto for a list row; Name reads through to Source, and the two texts are set
 * once.
 */
using PrivaVio.Core.DTOs;

namespace PrivaVio.MAUI.Models;

public sealed class ActivityRow
{
    public required ActivityDto Source { get; init; }
    public string Name => Source.Name;
    public string MetaText { get; init; } = string.Empty;
    public string TotalText { get; init; } = string.Empty;
}
