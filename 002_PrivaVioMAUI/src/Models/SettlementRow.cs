using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using Microsoft.Maui.Controls;

namespace PrivaVio.MAUI.Models;

public sealed partial class SettlementRow : ObservableObject
{
    public required SettlementSuggestionDto Source { get; init; }

    public string FromName => Source.FromUserName;
    public string ToName => Source.ToUserName;
    /// <summary>
    /// These flags are fixed at construction; nothing here derives them from Source.
    /// </summary>
    public bool InvolvesMe { get; init; }
    public bool IsMyDebt { get; init; }
    public bool ActForPayer { get; init; }
    public bool ActForReceiver { get; init; }
    public string AmountText { get; init; } = string.Empty;
    public string Sentence { get; init; } = string.Empty;
    public string ActionText { get; init; } = string.Empty;
    public string WaitingText { get; init; } = string.Empty;

    /// <summary>
    /// Photos are observable, so assigning them after the row is bound still refreshes the view.
    /// </summary>
    [ObservableProperty]
    private ImageSource? fromPhoto;

    [ObservableProperty]
    private ImageSource? toPhoto;
}
