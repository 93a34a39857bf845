using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

[QueryProperty(nameof(GroupId), nameof(GroupId))]
public partial class GroupDetailViewModel : ViewModelBase
{
    [ObservableProperty] private Color budgetColor = Colors.Gray;
    [ObservableProperty] private bool hasActivities;
    [ObservableProperty] private bool hasPendingAmounts;
    [ObservableProperty] private string pendingAmountsText = "";
    [ObservableProperty] private bool hasDisputes;
    [ObservableProperty] private string disputesText = "";
    [ObservableProperty] private bool hasPaymentsToConfirm;
    [ObservableProperty] private string paymentsToConfirmText = "";

    /// <summary>
    /// ToggleAllText derives from this flag, so changing it also raises a change for ToggleAllText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleAllText))]
    private bool showingAll;

    [ObservableProperty] private bool hasActiveQuery;

    [ObservableProperty]
    private string queryText = "";

    [ObservableProperty] private string totalsText = "";
    [ObservableProperty] private bool canShowAll;

    /// <summary>
    /// Runs each time the query parameter sets GroupId. The load starts even for an empty id, but
    /// the group-opened feedback is recorded only for a non-empty one.
    /// </summary>
    partial void OnGroupIdChanged(string value)
    {
        // Not awaited, because a partial change hook is void, so the setter returns before loading
        // finishes.
        _ = LoadGroupDetailAsync();
        if (!string.IsNullOrEmpty(value)) _ = _feedback.RecordGroupOpenedAsync();
    }

    /// <summary>
    /// The option key is the member's UserId as a string.
    /// </summary>
    private DialogOption ToReactivateOption(GroupMemberDto p)
        => new DialogOption(p.UserId.ToString(), p.DisplayName, "\uE2CD", false, T("participant_reactivate"));

    private bool IsOwnBalance(BalanceDto b) => b.UserId == MeId;

    private sealed partial record ExpenseQuery(
        DateTime? From,
        DateTime? To,
        Guid? CategoryId,
        Guid? PaidById,
        Guid? MemberId,
        bool OnlyMine,
        bool OnlyWithReceipt);
}
