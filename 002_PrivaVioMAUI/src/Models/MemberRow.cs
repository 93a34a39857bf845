/*
 * Member row over a GroupMemberDto: identity reads through to Source, flags and balance texts are
 * set by the creator, and only Photo notifies changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using Microsoft.Maui.Controls;

namespace PrivaVio.MAUI.Models;

public sealed partial class MemberRow : ObservableObject
{
    public required GroupMemberDto Source { get; init; }

    public Guid UserId => Source.UserId;
    public string Name => Source.DisplayName;
    public string Email => Source.Email;
    public bool IsManaged => Source.IsManaged;
    /// <summary>
    /// Exact, case-sensitive string comparisons: a status of "Active" or a role of "owner" would
    /// not match.
    /// </summary>
    public bool IsActive => Source.Status == "active";
    public bool CanOpen { get; init; }
    public bool IsOwner => Source.Role == "Owner";
    public bool IsMe { get; init; }
    public bool CanRemove { get; init; }
    public string SubText { get; init; } = string.Empty;
    public string RoleText { get; init; } = string.Empty;
    public string BalanceText { get; init; } = string.Empty;
    public string BalanceCaption { get; init; } = string.Empty;
    public Color BalanceColor { get; init; } = Brand.Charcoal;
    public decimal Balance { get; init; }
    /// <summary>
    /// A zero balance counts as positive and gets the success colour.
    /// </summary>
    public Color BarColor => Balance >= 0 ? Brand.Success : Brand.Danger;
    public double BarRatio { get; init; }
    /// <summary>
    /// Bar scaled to 160 units with a minimum of 4: BarRatio 0.25 gives 40, and 0 still gives 4.
    /// </summary>
    public double BarWidth => Math.Max(4, 160d * BarRatio);
    public string MeLabel { get; init; } = string.Empty;
    public string DisplayName => IsMe ? $"{Name} ({MeLabel})" : Name;

    [ObservableProperty]
    private ImageSource? photo;
}
