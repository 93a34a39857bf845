/*
 * Group card wrapping a GroupDto: identity, name, description and archive state read through to
 * Source, preformatted texts are fixed, and only the image raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using Microsoft.Maui.Controls;

namespace PrivaVio.MAUI.Models;

public sealed partial class GroupCard : ObservableObject
{
    public required GroupDto Source { get; init; }

    public Guid Id => Source.Id;
    public string Name => Source.Name;
    public string Description => Source.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Source.Description);
    public string MetaText { get; init; } = string.Empty;
    public string TotalText { get; init; } = string.Empty;
    public bool IsArchived => Source.IsArchived;
    public string ArchivedText { get; init; } = string.Empty;

    /// <summary>
    /// Observable, so assigning an image after binding still updates the view.
    /// </summary>
    [ObservableProperty]
    private ImageSource? image;
}
