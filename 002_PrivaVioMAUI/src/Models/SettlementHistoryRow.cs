/*
 * Row for a recorded settlement: payer and payee names read through to Source, while other texts
 * and permissions are set at creation.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using Microsoft.Maui.Graphics;

namespace PrivaVio.MAUI.Models;

public sealed class SettlementHistoryRow
{
    public required SettlementDto Source { get; init; }
    public string Title { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
    public string MetaText { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    public Color StatusColor { get; init; } = Brand.TextSecondary;
    public bool CanChange { get; init; }
    public bool CanConfirm { get; init; }

    public string FromName => Source.FromUserName;
    public string ToName => Source.ToUserName;
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);
    /// <summary>
    /// Tappable when either permission is granted, so a row allowing only confirmation still
    /// responds.
    /// </summary>
    public bool IsTappable => CanChange || CanConfirm;
}
