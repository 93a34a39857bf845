/*
 * Chart bar whose height scales Ratio against 180, clamped to at least 4: Ratio 0.5 gives 90,
 * Ratio 0 gives 4.
 */
using Microsoft.Maui.Graphics;

namespace PrivaVio.MAUI.Models;

public sealed class ChartBar
{
    public const double ChartHeight = 180;

    public string Label { get; init; } = string.Empty;
    public string ValueText { get; init; } = string.Empty;
    public double Ratio { get; init; }
    public Guid GroupId { get; init; }
    public double BarHeight => Math.Max(4, ChartHeight * Ratio);
}
