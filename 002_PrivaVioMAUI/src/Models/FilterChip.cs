/*
 * Selectable filter chip whose background, text and border colours all follow IsSelected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.MAUI.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace PrivaVio.MAUI.Models;

public partial class FilterChip : ObservableObject
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Setting IsSelected also notifies Background, Foreground and BorderBrush, so bound visuals
    /// restyle; BorderBrush makes a new brush on each read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Background), nameof(Foreground), nameof(BorderBrush))]
    private bool isSelected;

    public Color Background => IsSelected ? Brand.DeepTeal : Brand.Surface;
    public Color Foreground => IsSelected ? Colors.White : Brand.Charcoal;
    public Brush BorderBrush => new SolidColorBrush(IsSelected ? Brand.DeepTeal : Brand.LightGrey);
}
