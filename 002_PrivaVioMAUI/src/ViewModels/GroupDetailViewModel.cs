/*
 * Backs the group detail page: setting GroupId through navigation starts LoadGroupDetailAsync,
 * which fills the observable collections and the many bound text and flag properties. Expense
 * display state is kept in private fields (_allExpenses, _expenseSource, _query, _activeFilter)
 * next to the bound Expenses and Filters collections. Two outside events feed back in: a purchase
 * change reloads the whole group, and an offline queue change only calls RebuildExpenseRows. Both
 * are marshalled to the main thread before touching bound state. The helpers at the end resolve
 * the current user, member names and money text from what has been loaded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

[QueryProperty(nameof(GroupId), nameof(GroupId))]
public partial class GroupDetailViewModel : ViewModelBase
{
    private readonly List<ExpenseRow> _allExpenses = [];

    /// <summary>
    /// Not referenced in the constructor or the helpers here.
    /// </summary>
    private int _groupImageRequest;
    private readonly IApiService _apiService;
    private readonly InAppPurchases _purchases;
    private readonly IAuthService _authService;
    private readonly IDialogService _dialogs;
    private readonly AppDialogs _appDialogs;
    private readonly OverviewMailDialog _overviewMail;
    private readonly IFeedbackPrompts _feedback;
    private readonly AppNavigator _navigator;
    private readonly PrintDialog _print;
    private readonly IOfflineExpenseQueue _offline;
    /// <summary>
    /// Sentinel filter keys; _activeFilter starts as FilterAll, so a fresh view model begins
    /// unfiltered.
    /// </summary>
    private const string FilterAll = "__all";
    private const string FilterNone = "__none";
    private const string FilterPending = "__pending";
    /// <summary>
    /// Starts with every argument null or false.
    /// </summary>
    private ExpenseQuery _query = new(null, null, null, null, null, false, false);
    private string _activeFilter = FilterAll;
    private List<ExpenseSummaryDto> _expenseSource = [];

    public ObservableCollection<MemberRow> Members { get; } = [];
    public ObservableCollection<MemberRow> Balances { get; } = [];
    public ObservableCollection<ExpenseRow> Expenses { get; } = [];
    public ObservableCollection<FilterChip> Filters { get; } = [];
    public ObservableCollection<ActivityRow> Activities { get; } = [];

    [ObservableProperty] private GroupDetailDto? groupDetail;
    [ObservableProperty] private string groupId = string.Empty;
    [ObservableProperty] private string groupName = string.Empty;
    [ObservableProperty] private string headerSubtitle = string.Empty;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private bool hasDescription;
    [ObservableProperty] private string myBalanceText = string.Empty;
    [ObservableProperty] private string myBalanceCaption = string.Empty;
    [ObservableProperty] private string outstandingText = string.Empty;
    [ObservableProperty] private string outstandingCaption = string.Empty;
    [ObservableProperty] private string memberCountText = string.Empty;
    [ObservableProperty] private string memberCaption = string.Empty;
    [ObservableProperty] private string nextActionText = string.Empty;
    [ObservableProperty] private string nextActionHint = string.Empty;
    /// <summary>
    /// Plain field rather than an observable property, so changing it raises no binding
    /// notification.
    /// </summary>
    private SettlementSuggestionDto? _nextSuggestion;
    [ObservableProperty] private bool hasNextAction;
    [ObservableProperty] private bool nextActionIsPay;
    [ObservableProperty] private string expensesCaption = string.Empty;
    [ObservableProperty] private bool hasExpenses;
    [ObservableProperty] private bool hasFilters;
    [ObservableProperty] private string inviteCode = string.Empty;
    [ObservableProperty] private bool showOneLinkHint;
    /// <summary>
    /// CanInvite is computed, so the attribute is what makes bindings on it refresh when CanManage
    /// changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanInvite))] private bool canManage;
    [ObservableProperty] private bool canDelete;
    /// <summary>
    /// Raises change notifications for both computed properties that read IsArchived: IsActive and
    /// CanInvite.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsActive), nameof(CanInvite))] private bool isArchived;
    [ObservableProperty] private ImageSource? groupImage;
    [ObservableProperty] private bool hasGroupImage;
    [ObservableProperty] private bool isLoaded;
    [ObservableProperty] private bool isOfflineView;
    [ObservableProperty] private bool hasGroupInfo;
    [ObservableProperty] private string groupInfoText = string.Empty;
    [ObservableProperty] private bool hasBudget;
    [ObservableProperty] private string budgetText = string.Empty;
    [ObservableProperty] private string budgetCaption = string.Empty;
    [ObservableProperty] private bool hasPlan;
    [ObservableProperty] private bool planUnlimited;
    [ObservableProperty] private string planText = string.Empty;
    [ObservableProperty] private double planProgress;
    [ObservableProperty] private Color planColor = Brand.DeepTeal;
    [ObservableProperty] private bool hasPlanWarning;
    [ObservableProperty] private string planWarning = string.Empty;
    [ObservableProperty] private bool canUnlockOnWeb;
    [ObservableProperty] private bool canUnlockInApp;
    [ObservableProperty] private double budgetProgress;
    [ObservableProperty] private Color budgetColor = Brand.DeepTeal;
    [ObservableProperty] private bool hasActivities;
    [ObservableProperty] private bool hasPendingAmounts;
    [ObservableProperty] private string pendingAmountsText = string.Empty;
    /// <summary>
    /// Plain counter with no change notification.
    /// </summary>
    private int _pendingAmountCount;
    [ObservableProperty] private bool hasDisputes;
    [ObservableProperty] private string disputesText = string.Empty;
    [ObservableProperty] private bool hasPaymentsToConfirm;
    [ObservableProperty] private string paymentsToConfirmText = string.Empty;
    /// <summary>
    /// ToggleAllText reads ShowingAll, so the attribute keeps the button text in step with it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ToggleAllText))] private bool showingAll;
    [ObservableProperty] private bool hasActiveQuery;
    [ObservableProperty] private string queryText = string.Empty;
    [ObservableProperty] private string totalsText = string.Empty;
    [ObservableProperty] private bool canShowAll;

    public bool IsActive => !IsArchived;

    public string ToggleAllText => ShowingAll ? T("show_latest_expenses") : T("show_all_expenses");

    public bool CanInvite => CanManage && !IsArchived;

    public GroupDetailViewModel(IApiService apiService, IAuthService authService, IDialogService dialogs,
        AppDialogs appDialogs, OverviewMailDialog overviewMail, ILocalizationService localization, AppNavigator navigator,
        IFeedbackPrompts feedback, PrintDialog print, IOfflineExpenseQueue offline, InAppPurchases purchases) : base(localization)
    {
        _purchases = purchases;
        // Weak-referenced so the page being re-animated (or even leaked) is
        // refreshed with the new plan info without the event pinning it.
        var weak = new WeakReference<GroupDetailViewModel>(this);
        // Assigned null! first so the lambda below can refer to its own delegate and unsubscribe
        // itself.
        EventHandler onPurchase = null!;
        // The closure captures only the weak reference and the local purchases, not this, so the
        // subscription alone does not keep the view model alive.
        onPurchase = (_, _) =>
        {
            // After the view model is collected, the next PurchasesChanged event removes this
            // handler; until an event fires, only the small closure stays subscribed.
            if (weak.TryGetTarget(out var vm))
                MainThread.BeginInvokeOnMainThread(() => vm.LoadGroupDetailAsync());
            else purchases.PurchasesChanged -= onPurchase;
        };
        purchases.PurchasesChanged += onPurchase;
        _print = print;
        _offline = offline;
        // Unlike the purchase handler, this lambda captures this directly.
        _offline.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            // Skipped until a group detail has been loaded.
            if (GroupDetail is not null) RebuildExpenseRows();
        });

        _feedback = feedback;
        _overviewMail = overviewMail;
        _apiService = apiService;
        _authService = authService;
        _dialogs = dialogs;
        _appDialogs = appDialogs;
        _navigator = navigator;
    }

    /// <summary>
    /// Reloads on every change, including a change to an empty id, but records a group-open event
    /// only for a non-empty id.
    /// </summary>
    partial void OnGroupIdChanged(string value)
    {
        _ = LoadGroupDetailAsync();
        if (!string.IsNullOrEmpty(value)) _ = _feedback.RecordGroupOpenedAsync();
    }

    /// <summary>
    /// Guid.TryParse returns false for null or malformed text, so an id such as "abc" yields
    /// Guid.Empty instead of throwing.
    /// </summary>
    private Guid MeId => Guid.TryParse(_authService.CurrentUserId, out var id) ? id : Guid.Empty;

    /// <summary>
    /// Looks only in the loaded Members collection; an unknown id, or any id before members are
    /// filled, gives "?", and with duplicate ids the first match wins.
    /// </summary>
    private string NameOf(Guid userId) => Members.FirstOrDefault(m => m.UserId == userId)?.Name ?? "?";

    /// <summary>
    /// GroupDetail?.Currency is null until the group has loaded, so amounts formatted earlier get
    /// no group currency.
    /// </summary>
    private string Money(decimal amount) => Localization.FormatMoney(amount, GroupDetail?.Currency);
}
