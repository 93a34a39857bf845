/*
 * Holds one action entry's fixed text and group data, and derives its icon glyph, icon tint and
 * accent colour from Kind alone through three switch expressions.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;

namespace PrivaVio.MAUI.Models;

public enum ActionKind { Pay, Receive, Pending, Info }

public sealed class ActionItem
{
    public ActionKind Kind { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
    public Guid GroupId { get; init; }
    /// <summary>
    /// Nullable; entries built without a settlement suggestion leave it null.
    /// </summary>
    public SettlementSuggestionDto? Suggestion { get; init; }

    /// <summary>
    /// Any kind other than Pay or Receive, i.e. Pending or Info, gets the third glyph.
    /// </summary>
    public string Icon => Kind switch
    {
        ActionKind.Pay => "\uE19F",
        ActionKind.Receive => "\uE5BD",
        _ => "\uE0FE"
    };

    /// <summary>
    /// A new ActionKind value lands in the default arm here and in Icon and AccentColor unless all
    /// three switches are extended.
    /// </summary>
    public Color IconBackground => Kind switch
    {
        ActionKind.Pay => Brand.DangerTint,
        ActionKind.Receive => Brand.SuccessTint,
        _ => Brand.TealTint
    };

    public Color AccentColor => Kind switch
    {
        ActionKind.Pay => Brand.Danger,
        ActionKind.Receive => Brand.SuccessText,
        _ => Brand.DeepTeal
    };
}
