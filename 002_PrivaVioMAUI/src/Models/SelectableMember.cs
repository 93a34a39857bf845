/*
 * Observable member entry for a split list, selected by default with weight text "1"; toggling
 * IsSelected also notifies IsDimmed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;

namespace PrivaVio.MAUI.Models;

public partial class SelectableMember : ObservableObject
{
    public Guid UserId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>
    /// First space-separated word; an empty or all-space name has no words and falls back to
    /// DisplayName.
    /// </summary>
    public string ShortName => DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? DisplayName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    private bool isSelected = true;

    [ObservableProperty]
    private string shareText = string.Empty;

    [ObservableProperty]
    private string weightText = "1";

    [ObservableProperty]
    private string equalShareText = string.Empty;

    [ObservableProperty]
    private ImageSource? photo;

    public bool IsDimmed => !IsSelected;
}
