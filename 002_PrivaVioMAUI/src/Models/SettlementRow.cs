/*
 * Suggested settlement row over a SettlementSuggestionDto; names read through to Source, and both
 * participant photos are observable.
 */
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
    /// These flags are set by the view model; nothing here derives them from Source.
    /// </summary>
    public bool InvolvesMe { get; set; }
    /// <summary>
    /// These plain setters, like Sentence and the other mutable texts, raise no PropertyChanged, so
    /// later changes are not pushed to bindings the way photo changes are.
    /// </summary>
    public bool IsMyDebt { get; set; }
    public bool ActForPayer { get; set; }
    public bool ActForReceiver { get; set; }
    public string AmountText { get; init; } = string.Empty;
    public string Sentence { get; set; } = string.Empty;
    public string ActionText { get; set; } = string.Empty;
    public string WaitingText { get; set; } = string.Empty;

    [ObservableProperty]
    private ImageSource? fromPhoto;

    [ObservableProperty]
    private ImageSource? toPhoto;
}
