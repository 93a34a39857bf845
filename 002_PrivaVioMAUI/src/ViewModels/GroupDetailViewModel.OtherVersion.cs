/*
 * Loads one group's details for a detail page and turns them into bindable properties: balance,
 * outstanding amounts, members, icon, invite code, next payment, expenses, budget and plan.
 * Assigning GroupId starts LoadAsync. Offline, it hands off to LoadOfflineFallbackAsync; online,
 * it fetches the group and sets each property from the result. The budget fields budgetStart,
 * budgetEnd and budgetCaptionRaw are filled during the load and then read by
 * UpdateBudgetDatesText, so that method must run after them.
 */
using System.Collections.ObjectModel;
using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs.Expenses;
using PrivaVio.Core.DTOs.Groups;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.Media;

namespace PrivaVio.MAUI.ViewModels;

[QueryProperty(nameof(GroupId), nameof(GroupId))]
public partial class GroupDetailViewModel(PrivaVioApiClient client, NavigationService navigationService, LocalizationService localization, GroupImageService imageService, MauiFileStorageService fileStorage, LoggingService? logging = null, OfflineModeService? offline = null) : ViewModelBase
{
    private readonly MauiFileStorageService fileStorage = fileStorage;
    private readonly LoggingService? logging = logging;
    private readonly OfflineModeService? offline = offline;

    /// <summary>
    /// CanInvite is computed from this flag, so each change also raises a change notification for
    /// CanInvite.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanInvite))]
    private bool canManage = false;

    /// <summary>
    /// Inviting needs both rights and an active group: a manager of an archived group gets false.
    /// </summary>
    public bool CanInvite => CanManage && !IsArchived;

    /// <summary>
    /// Built on every read from the localized template, with Owner filling the first placeholder.
    /// </summary>
    public string InviteInstruction => string.Format(localization.Get("InviteCodeInstruction"), Owner);

    /// <summary>
    /// Built on every read from the localized template, with InviteCode filling the first
    /// placeholder.
    /// </summary>
    public string InviteCopyText => string.Format(localization.Get("InviteCopyTextTemplate"), InviteCode);

    [ObservableProperty]
    private bool canDelete = false;

    /// <summary>
    /// Both IsActive and CanInvite read this flag, so both are notified when it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActive)), NotifyPropertyChangedFor(nameof(CanInvite))]
    private bool isArchived;

    public bool IsActive => !IsArchived;

    [ObservableProperty]
    private ImageSource? groupImage;

    [ObservableProperty]
    private bool hasGroupImage;

    /// <summary>
    /// Set by navigation through the QueryProperty attribute on the class.
    /// </summary>
    public string? GroupId
    {
        get;
        set
        {
            Set(ref field, value);
            // The load starts on every assignment, even when the value is unchanged. Its task goes
            // to Forget instead of being awaited, so the setter returns before any data arrives.
            LoadAsync().Forget();
        }
    }

    [ObservableProperty]
    private string? myBalanceText;

    [ObservableProperty]
    private string? myBalanceCaption;

    [ObservableProperty]
    private string? outstandingText;

    [ObservableProperty]
    private string? outstandingCaption;

    [ObservableProperty]
    private string? memberCountText;

    [ObservableProperty]
    private string? memberCaption;

    [ObservableProperty]
    private bool hasNextAction;

    [ObservableProperty]
    private bool nextActionIsPay;

    [ObservableProperty]
    private string? nextActionText;

    [ObservableProperty]
    private string? nextActionHint;

    [ObservableProperty]
    private bool hasExpenses;

    [ObservableProperty]
    private bool hasFilters;

    [ObservableProperty]
    private string? expensesCaption;

    [ObservableProperty]
    private string? inviteCode;

    [ObservableProperty]
    private bool showOneLinkHint;

    [ObservableProperty]
    private bool isLoaded;

    [ObservableProperty]
    private bool isOfflineView;

    [ObservableProperty]
    private string? groupInfoText;

    [ObservableProperty]
    private bool hasGroupInfo;

    [ObservableProperty]
    private bool hasBudget;

    [ObservableProperty]
    private string? budgetText;

    [ObservableProperty]
    private string? budgetCaption;

    [ObservableProperty]
    private bool hasPlan;

    [ObservableProperty]
    private bool planUnlimited;

    [ObservableProperty]
    private string? planText;

    [ObservableProperty]
    private double planProgress;

    [ObservableProperty]
    private Microsoft.Maui.Graphics.Color? planColor;

    [ObservableProperty]
    private string? planWarning;

    [ObservableProperty]
    private bool hasPlanWarning;

    [ObservableProperty]
    private bool canUnlockOnWeb;

    [ObservableProperty]
    private bool canUnlockInApp;

    /// <summary>
    /// Both dates hold local time and stay null when the group has no budget response.
    /// UpdateBudgetDatesText reads them.
    /// </summary>
    private DateTime? budgetStart;
    private DateTime? budgetEnd;

    [ObservableProperty]
    private double budgetProgress;

    /// <summary>
    /// Runs inside BusyStateAsync under the key "open". If the group request is not an
    /// ApiSuccess&lt;GroupView&gt;, no property is touched and earlier values, IsLoaded included,
    /// remain.
    /// </summary>
    public async Task LoadAsync()
    {

        await BusyStateAsync(async () =>
        {
            if (!offline!.IsOnline)
            {
                await LoadOfflineFallbackAsync();
            }

            else
            {
                if (await client.GetGroupAsync(GroupId!) is ApiSuccess<GroupView> { Value: var group })
                {
                    Title = group.Description;

                    Description = group.Description;
                    Members = string.Join(", ", group.MemberNames);
                    Owner = group.Owner;
                    IsArchived = group.IsArchived;

                    // Management rights come from a separate request. CanDelete is reset to false
                    // on every load.
                    CanManage = await client.CanManageAsync(GroupId!);
                    CanDelete = false;

                    MyBalanceText = group.MyBalance.ToAbsCurrency();
                    // The sign picks the caption. For example, -12.5 gives the "you owe" text, 8
                    // gives "you are owed", and 0 gives no caption.
                    MyBalanceCaption = group.MyBalance < 0
                        ? localization.Get("GroupBalanceYouOweCaption")
                        : group.MyBalance > 0
                            ? localization.Get("GroupBalanceYouAreOwedCaption")
                            : null;

                    OutstandingText = group.OutstandingAmounts.ToCurrency();
                    // The key follows the sign: an amount below zero picks "Outstanding", and zero
                    // or above picks "NoOutstanding".
                    OutstandingCaption = localization.Get(group.OutstandingAmounts < 0 ? "Outstanding" : "NoOutstanding");

                    // A null member list counts as zero. The singular key is used only for exactly
                    // one member, so zero members shows "Members".
                    int memberCount = group.Members?.Count ?? 0;
                    MemberCountText = $"{memberCount}";
                    MemberCaption = localization.Get(memberCount == 1 ? "Member" : "Members");

                    string? imageId = null;
                    // The icon id is used only when this second request matches
                    // ApiSuccess<GroupAdministrationInfo> with a non-blank IconStorageId.
                    // Otherwise null is passed to the image service.
                    if (await client.GetGroupAsync(GroupId!) is ApiSuccess<GroupAdministrationInfo> { Value: var info }
                        && !string.IsNullOrWhiteSpace(info.IconStorageId))
                    {
                        imageId = info.IconStorageId;
                    }
                    await imageService.LoadIconAsync(GroupId!, imageId, onLoaded: src => GroupImage = src);
                    // The callback sets GroupImage. This flag takes GroupImage as it stands once
                    // LoadIconAsync has completed.
                    HasGroupImage = GroupImage != null;

                    InviteCode = group.JoinCode;
                    // "/join/CODE" is ten characters. A base URL of 20 characters gives 30 and
                    // shows the hint, while 21 characters hides it.
                    ShowOneLinkHint = $"{client.BaseUrl}/join/CODE".Length <= 30;

                    NullIfEmpty ne = new(localization.IsBlank);

                    // Without a last chat message, Messages is left as it was.
                    if (group.LastChatMessage is not null)
                    {
                        Messages.Update(group.LastChatMessage);
                    }

                    NextActionIsPay = group.NextIsPay;
                    // The text is the pay or receive caption, then ": ", then MyNextPayDate.
                    NextActionText = ne.Add((NextActionIsPay ? localization.Get("PayCaption") : localization.Get("ReceiveCaption"))) + $": {group.MyNextPayDate}";
                    NextActionHint = null;

                    // Paying shows the payer's reference and link, and receiving shows the
                    // receiver's. LastPaymentLink changes only when a non-blank link exists, so it
                    // otherwise keeps its earlier value.
                    if (NextActionIsPay)
                    {
                        if (!string.IsNullOrWhiteSpace(group.MyNextPaymentReference))
                        {
                            NextActionHint = string.Format(localization.Get("PaymentReferenceHint"), group.MyNextPaymentReference);
                        }

                        if (!string.IsNullOrWhiteSpace(group.MyNextPaymentLink))
                        {
                            // Reference and link are joined with a newline when both exist; a link
                            // alone becomes the whole hint. NextActionHint is reset above on each
                            // load, so a reload with neither shows no hint.
                            NextActionHint = (NextActionHint == null ? "" : NextActionHint + Environment.NewLine) + ne.Add(group.MyNextPaymentLink);
                            LastPaymentLink = group.MyNextPaymentLink;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(group.MyNextReceiverPaymentReference))
                        {
                            NextActionHint = string.Format(localization.Get("PaymentReferenceHint"), group.MyNextReceiverPaymentReference);
                        }

                        if (!string.IsNullOrWhiteSpace(group.MyNextReceiverPaymentLink))
                        {
                            NextActionHint = (NextActionHint == null ? "" : NextActionHint + Environment.NewLine) + ne.Add(group.MyNextReceiverPaymentLink);
                            LastPaymentLink = group.MyNextReceiverPaymentLink;
                        }
                    }

                    // Set from the two server flags, independent of which branch filled the text.
                    HasNextAction = group.HasNextPayment || group.HasNextReceive;

                    HasExpenses = group.Expenses.Count > 0;
                    // Filtering by member only makes sense with at least two members. A null list
                    // counts as zero.
                    HasFilters = (group.Members?.Count ?? 0) > 1;
                    ExpensesCaption = group.ExpensesCaption;

                    List<ExpenseLineViewModel> expenseLines = [];
                    // Newest expenses come first by CreatedAt. Each line gets
                    // OpenExpenseDetailsAsync to call when opened.
                    foreach (var expense in group.Expenses.OrderByDescending(g => g.CreatedAt))
                    {
                        expenseLines.Add(new ExpenseLineViewModel(expense, OpenExpenseDetailsAsync));
                    }

                    // A new collection replaces the old one instead of being edited in place, so
                    // the binding sees a single property change.
                    Expenses = new ObservableCollection<ExpenseLineViewModel>(expenseLines);

                    PlanUnlimited = group.PlanIsUnlimited;
                    PlanWarning = group.CurrentPlanWarning;

                    groupInfoResponse = group.GroupInfoResponse ?? null;
                    // A missing response picks "NoGroupInfoText". HideMyName equal to true picks
                    // "HiddenGroupInfoText", while false or null picks "ToBePaidGroupInfoText".
                    GroupInfoText = localization.Get(group.GroupInfoResponse == null
                        ? "NoGroupInfoText"
                        : (group.GroupInfoResponse.HideMyName == true
                            ? "HiddenGroupInfoText"
                            : "ToBePaidGroupInfoText"));
                    groupBudgetResponse = group.GroupBudgetResponse ?? null;
                    BudgetText = group.BudgetResponse.ToAbsCurrent();
                    BudgetProgress = group.GroupBudgetProgress;

                    // Stored before UpdateBudgetDatesText runs, because that method appends the
                    // dates to this caption.
                    budgetCaptionRaw = group.BudgetCaption;

                    // A group without a budget response has no budget dates.
                    budgetStart = group.GroupBudgetResponse?.ValidFrom.ToLocalTime();
                    budgetEnd = group.GroupBudgetResponse?.ValidUntil.ToLocalTime();

                    // This must follow the assignments of budgetStart, budgetEnd and
                    // budgetCaptionRaw above, since it reads all three.
                    UpdateBudgetDatesText();

                    PlanText = group.PlanStateText;
                    PlanProgress = group.PlanProgress;
                    // Without a server color, PlanColor keeps its previous value. Only R, G and B
                    // are copied.
                    if (group.PlanColor.HasValue)
                    {
                        PlanColor = new Microsoft.Maui.Graphics.Color(group.PlanColor.Value.R, group.PlanColor.Value.G, group.PlanColor.Value.B);
                    }
                    // The warning shows for a limited plan once the group has expenses.
                    HasPlanWarning = !group.PlanIsUnlimited && group.PlanExpenseCount > 0;

                    CanUnlockOnWeb = group.CanUnlockOnWeb;
                    CanUnlockInApp = group.CanUnlockInApp;

                    // Set only at the end of a successful online load.
                    IsLoaded = true;
                }
            }
        }, "open");
    }

    /// <summary>
    /// The server's budget caption before any dates are added. It is null when the server sends
    /// none.
    /// </summary>
    private string? budgetCaptionRaw;

    /// <summary>
    /// Builds BudgetCaption and HasBudget from the stored dates and raw caption.
    /// </summary>
    private void UpdateBudgetDatesText()
    {
        // The pattern gives a fixed day.month.year form, e.g. 5 March 2025 becomes "05.03.2025".
        static string FormatDate(DateTime date) => date.ToString("dd.MM.yyyy");

        string? budgetDatesCaption = null;

        // If either date is null, neither BudgetCaption nor HasBudget is updated, and both keep
        // their earlier values. HasBudget compares dates only and includes both ends: for a period
        // from 01.03.2025 to 31.03.2025, it is true on 31.03.2025 and false on 01.04.2025.
        if (budgetStart is not null && budgetEnd is not null)
        {
            // Same-day periods show one date; periods within one month omit the start date when it
            // is the 1st, e.g. 01.03.2025 to 31.03.2025 shows "31.03.2025", while 05.03.2025 to
            // 20.03.2025 shows "05.03.2025-20.03.2025". March of two different years is not the
            // same month.
            budgetDatesCaption = budgetStart.Value.Date == budgetEnd.Value.Date ? FormatDate(budgetStart.Value.ToLocalTime()) :
                                    budgetStart.Value.Year == budgetEnd.Value.Year && budgetStart.Value.Month == budgetEnd.Value.Month ?
                                            $"{(budgetStart.Value.Day == 1 ? "" : FormatDate(budgetStart.Value.ToLocalTime()) + "-")}{FormatDate(budgetEnd.Value.ToLocalTime())}"
                                            : $"{FormatDate(budgetStart.Value.ToLocalTime())}-{FormatDate(budgetEnd.Value.ToLocalTime())}";

            // When only the dates exist the caption is the dates alone.
            BudgetCaption = budgetDatesCaption is not null && budgetCaptionRaw is not null ? $"{budgetCaptionRaw} {budgetDatesCaption}" :
                                                                            budgetDatesCaption;
            // Only the budget that is running now shows.
            HasBudget = budgetStart.Value.Date <= DateTime.Now.Date && DateTime.Now.Date <= budgetEnd.Value.Date;
        }
    }

}
