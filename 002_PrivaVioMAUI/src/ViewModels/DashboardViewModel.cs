/*
 * Drives the home dashboard. LoadAsync first sends anything queued offline, then fetches the group
 * list and, concurrently, each group's detail and settlement suggestions. From these it fills the
 * summary figures, the action list, the chart bars and the recent expenses. IsBusy keeps loads
 * from overlapping, and IsLoaded, set once a load ends, together with HasGroups and LoadError
 * decides whether the welcome hub shows. The remaining commands hand off to navigation or dialogs,
 * while the satisfaction prompt is raised by CheckSatisfactionAsync and hidden again by rating or
 * dismissing it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    private readonly IApiService _api;
    private readonly IAuthService _auth;
    private readonly IDialogService _dialogs;
    private readonly AppDialogs _appDialogs;
    private readonly AppNavigator _navigator;
    private readonly IFeedbackPrompts _feedback;
    private readonly FeedbackDialogs _feedbackDialogs;

    [ObservableProperty] private string greeting = string.Empty;
    [ObservableProperty] private string subtitle = string.Empty;

    // The welcome hub only shows once we know for sure there is nothing to show:
    // no load error and no groups. While the first load is still in flight, or if
    // it fails, this stays hidden all by itself.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWelcome))]
    private bool isLoaded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWelcome))]
    private bool hasGroups;

    /// <summary>
    /// The NotifyPropertyChangedFor attributes on isLoaded, hasGroups and loadError raise change
    /// notifications for this computed value; without them the binding would stay stale.
    /// </summary>
    public bool ShowWelcome => IsLoaded && !HasGroups && string.IsNullOrEmpty(LoadError);

    [ObservableProperty] private string toPayText = string.Empty;
    [ObservableProperty] private string toPayCaption = string.Empty;
    [ObservableProperty] private string toReceiveText = string.Empty;
    [ObservableProperty] private string toReceiveCaption = string.Empty;
    [ObservableProperty] private string totalText = string.Empty;
    [ObservableProperty] private string totalCaption = string.Empty;
    /// <summary>
    /// Stays empty when every group uses the display currency; otherwise it lists the currencies
    /// that were left out of the totals.
    /// </summary>
    [ObservableProperty] private string currencyNote = string.Empty;

    [ObservableProperty] private bool hasActions;
    [ObservableProperty] private bool hasRecent;
    [ObservableProperty] private bool hasBars;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWelcome))]
    private string loadError = string.Empty;

    /// <summary>
    /// Set only by CheckSatisfactionAsync and cleared by rating or dismissing the prompt.
    /// </summary>
    [ObservableProperty] private bool showSatisfaction;

    private readonly IOfflineExpenseQueue _offline;

    /// <summary>
    /// These getter-only collections are cleared and refilled in place on each load, so bound views
    /// keep the same instances.
    /// </summary>
    public ObservableCollection<ActionItem> Actions { get; } = new();
    public ObservableCollection<ChartBar> Bars { get; } = new();
    public ObservableCollection<ExpenseRow> RecentExpenses { get; } = new();

    public DashboardViewModel(
        IApiService api, IAuthService auth, IDialogService dialogs, AppDialogs appDialogs,
        ILocalizationService localization, AppNavigator navigator,
        IFeedbackPrompts feedback, FeedbackDialogs feedbackDialogs,
        IOfflineExpenseQueue offline) : base(localization)
    {
        _offline = offline;
        _feedback = feedback;
        _feedbackDialogs = feedbackDialogs;
        _api = api;
        _auth = auth;
        _dialogs = dialogs;
        _appDialogs = appDialogs;
        _navigator = navigator;
        // Computed here so a greeting shows before the first load finishes; LoadAsync recomputes
        // it because the hour may have changed since.
        UpdateGreeting();
    }

    private void UpdateGreeting()
    {
        var hour = DateTime.Now.Hour;
        // Uses local time: hour 11 gives morning, 12 through 17 give afternoon, and 18 or later
        // gives evening.
        var key = hour < 12 ? "greeting_morning" : hour < 18 ? "greeting_afternoon" : "greeting_evening";
        // Takes the first word of the display name, so a two-word name yields only its first word;
        // a missing user or a blank name gives an empty string and the "_plain" text without a
        // placeholder.
        var name = _auth.CurrentUser?.DisplayName?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        Greeting = string.IsNullOrEmpty(name) ? T(key + "_plain") : string.Format(T(key), name);
    }

    /// <summary>
    /// A user can be part of groups in several currencies. The dashboard picks one
    /// display currency (the preferred one if a group uses it, otherwise the most
    /// common one), counts only the groups in it, and names the other currencies
    /// in a note so the totals read as partial.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // A call made while a load is still running returns at once and leaves all state as it is.
        if (IsBusy) return;
        IsBusy = true;
        LoadError = string.Empty;
        UpdateGreeting();
        try
        {
            // Anything queued offline is sent before the figures below are read, so a
            // balance we show is the balance the backend actually has.
            await _offline.FlushAsync();

            var groups = await _api.GetAsync<List<GroupDto>>("groups");
            if (groups is null)
            {
                // Null means the request failed; an empty list means the call worked
                // and there genuinely are no groups. Those two have to read differently.
                LoadError = _api.LastError ?? T("error_connection");
                return;
            }

            // Set before the per-group requests, so if a later step throws, HasGroups can be true
            // while LoadError is also set.
            HasGroups = groups.Count > 0;

            // If the stored id does not parse, Guid.Empty is used, and the viewer's own balance
            // then falls back to zero unless an entry carries that id.
            var meId = Guid.TryParse(_auth.CurrentUserId, out var parsedId) ? parsedId : Guid.Empty;

            // One request per group, all at once.
            var pairs = await Task.WhenAll(groups.Select(async g =>
            {
                var detail = await _api.GetAsync<GroupDetailDto>($"groups/{g.Id}");
                // Archived groups get no suggestions request.
                var suggestions = g.IsArchived
                    ? new List<SettlementSuggestionDto>()
                    : await _api.GetAsync<List<SettlementSuggestionDto>>($"settlements/group/{g.Id}/suggestions") ?? new();
                return (group: g, detail, suggestions);
            }));

            var preferred = _auth.CurrentUser?.PreferredCurrency ?? Localization.CurrentCurrency;
            var currencies = groups.Select(g => g.Currency).Distinct().ToList();
            // Example: with groups in EUR, EUR and USD and CHF preferred, CHF is absent, so EUR
            // wins as the most common currency. On a tie the currency seen first wins, because the
            // ordering is stable. With no groups, the preferred currency is used.
            var mainCurrency = currencies.Contains(preferred)
                ? preferred
                : groups.GroupBy(g => g.Currency).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault() ?? preferred;

            var otherCurrencies = currencies.Where(c => c != mainCurrency).ToList();
            decimal toPay = 0, toReceive = 0, total = 0;
            int payCount = 0, receiveCount = 0, groupCount = 0;

            foreach (var (grp, detail, _) in pairs)
            {
                if (grp.Currency != mainCurrency) continue;   // only mentioned in the currency note

                // Adding only the positive balances gives the amount still outstanding in the
                // group; balances of +30, +10 and -40 give 40. The 0.005 threshold ignores
                // sub-cent rounding leftovers.
                var net = detail?.Balances.Where(b => b.Balance > 0.005m).Sum(b => b.Balance) ?? 0m;
                total += net;
                if (net > 0.005m) groupCount++;

                // The viewer's own balance decides the side: -12.50 adds 12.50 to toPay and counts
                // one group to pay, while a missing entry counts as zero and affects neither
                // total.
                var mine = detail?.Balances.FirstOrDefault(b => b.UserId == meId)?.Balance ?? 0m;
                if (mine < -0.005m) { toPay += -mine; payCount++; }
                else if (mine > 0.005m) { toReceive += mine; receiveCount++; }
            }

            ToPayText = Localization.FormatMoney(toPay, mainCurrency);
            ToReceiveText = Localization.FormatMoney(toReceive, mainCurrency);
            TotalText = Localization.FormatMoney(total, mainCurrency);
            // Each count is the number of groups, not the number of people, on that side.
            ToPayCaption = payCount == 0 ? T("nothing_to_pay") : string.Format(T("in_n_groups"), payCount);
            ToReceiveCaption = receiveCount == 0 ? T("nothing_to_receive") : string.Format(T("in_n_groups"), receiveCount);
            TotalCaption = groupCount == 0 ? T("group_settled") : string.Format(T("in_n_groups"), groupCount);
            CurrencyNote = otherCurrencies.Count == 0
                ? string.Empty
                : string.Format(T("other_currency_note"), string.Join(", ", otherCurrencies));

            // Unlike the totals, actions come from groups in every currency, and each amount is
            // formatted in its own group's currency.
            Actions.Clear();
            foreach (var (grp, detail, suggestions) in pairs)
            {
                // Managed members that the viewer manages; their settlements show as
                // information for the viewer.
                var membersById = (detail?.Members ?? new())
                    .Where(m => m.IsManaged && m.CanManage && m.ManagedByUserId == meId)
                    .ToDictionary(m => m.UserId, m => m.DisplayName);

                foreach (var s in suggestions)
                {
                    // An Info action appears only when the viewer is on neither side of the
                    // suggestion and one side is a member the viewer manages. "from" takes the
                    // paying member's name if that member is managed, otherwise the receiving
                    // member's name, and isFrom picks the matching wording.
                    if (s.FromUserId != meId && s.ToUserId != meId
                        && (membersById.TryGetValue(s.FromUserId, out var from) || membersById.TryGetValue(s.ToUserId, out from)))
                    {
                        var isFrom = membersById.ContainsKey(s.FromUserId);
                        Actions.Add(new ActionItem
                        {
                            Kind = ActionKind.Info,
                            Title = string.Format(T("for_person_action"), from,
                                isFrom ? string.Format(T("pay_person"), s.ToUserName) : string.Format(T("person_pays_you"), s.FromUserName)),
                            Subtitle = grp.Name,
                            AmountText = Localization.FormatMoney(s.Amount, grp.Currency),
                            GroupId = grp.Id,
                            Suggestion = s
                        });
                    }
                    else if (s.FromUserId == meId)
                    {
                        Actions.Add(new ActionItem
                        {
                            Kind = ActionKind.Pay,
                            Title = string.Format(T("pay_person"), s.ToUserName),
                            Subtitle = grp.Name,
                            AmountText = Localization.FormatMoney(s.Amount, grp.Currency),
                            GroupId = grp.Id,
                            Suggestion = s
                        });
                    }
                    else if (s.ToUserId == meId)
                    {
                        Actions.Add(new ActionItem
                        {
                            Kind = ActionKind.Receive,
                            Title = string.Format(T("person_pays_you"), s.FromUserName),
                            Subtitle = grp.Name,
                            AmountText = Localization.FormatMoney(s.Amount, grp.Currency),
                            GroupId = grp.Id,
                            Suggestion = s
                        });
                    }
                }
            }
            HasActions = Actions.Count > 0;

            Bars.Clear();
            // Keeps at most six active groups in the display currency, ordered by total expenses
            // with the largest first.
            var chartGroups = groups.Where(g => g.Currency == mainCurrency && !g.IsArchived && g.TotalExpenses > 0m)
                              .OrderByDescending(g => g.TotalExpenses).Take(6).ToList();
            var maxVal = chartGroups.Count == 0 ? 0m : chartGroups.Max(g => g.TotalExpenses);
            foreach (var g in chartGroups)
            {
                Bars.Add(new ChartBar
                {
                    Label = g.Name,
                    ValueText = Localization.FormatMoney(g.TotalExpenses, g.Currency),
                    Ratio = maxVal == 0 ? 0 : (double)(g.TotalExpenses / maxVal),
                    GroupId = g.Id
                });
            }
            HasBars = Bars.Count > 0;

            RecentExpenses.Clear();
            // Groups whose detail failed to load are skipped, and the eight newest expenses across
            // all remaining groups are kept.
            var recent = pairs.Where(r => r.detail != null)
                              .SelectMany(r => r.detail!.RecentExpenses.Select(e => (r.group, e)))
                              .OrderByDescending(x => x.e.ExpenseDate)
                              .Take(8);
            foreach (var (grp, exp) in recent)
            {
                var when = Localization.FormatDate(exp.ExpenseDate);
                RecentExpenses.Add(new ExpenseRow
                {
                    Source = exp,
                    GroupId = grp.Id,
                    GroupName = grp.Name,
                    AmountText = exp.IsAmountPending ? Localization.T("amount_follows") : Localization.FormatMoney(exp.Amount, exp.Currency),
                    DateText = when,
                    CategoryText = exp.Category ?? string.Empty,
                    MetaText = exp.Category ?? string.Empty,
                    StatusText = exp.OpenDisputes > 0 ? T("expense_in_review") : string.Empty,
                    Subtitle = $"{grp.Name} · {string.Format(T("paid_by_person"), exp.PaidByUserName)} · {when}"
                });
            }
            HasRecent = RecentExpenses.Count > 0;

            // Open actions take priority over the settled message, and the welcome text is used
            // only when there are no groups at all.
            Subtitle = HasActions
                ? string.Format(T("dashboard_open_actions"), Actions.Count)
                : HasGroups ? T("dashboard_all_settled") : T("dashboard_welcome");
        }
        catch (Exception)
        {
            // Any exception shows the generic connection message, not the API's LastError.
            LoadError = T("error_connection");
        }
        finally
        {
            IsBusy = false;
            // Set on failure as well; ShowWelcome still stays false then, because LoadError is not
            // empty.
            IsLoaded = true;
        }
    }

    [RelayCommand]
    private Task AddExpenseAsync() => _navigator.StartAddExpenseAsync();

    [RelayCommand]
    private async Task CreateGroupAsync()
    {
        var form = await _appDialogs.GroupFormAsync(
            T("new_group"), T("create_group_cta"),
            currency: _auth.CurrentUser?.PreferredCurrency ?? Localization.CurrentCurrency);
        if (form is null) return;

        var created = await _api.PostAsync<CreateGroupRequest, GroupDto>("groups",
            new CreateGroupRequest(form.Name, form.Description, form.Currency, form.Kind,
                form.StartDate, form.EndDate, form.Budget));
        // A failed create keeps the user on the dashboard with an error dialog instead of
        // navigating.
        if (created is null) { await _dialogs.ErrorAsync(_api.LastError); return; }
        await _navigator.PushGroupDetailAsync(created.Id);
    }

    [RelayCommand]
    private async Task JoinGroupAsync()
    {
        var joined = await _appDialogs.JoinGroupAsync();
        if (joined is not null) await _navigator.PushGroupDetailAsync(joined.Id);
    }

    [RelayCommand]
    private Task OpenActionAsync(ActionItem item) => _navigator.PushSettlementsAsync(item.GroupId.ToString());

    [RelayCommand]
    private Task OpenExpenseAsync(ExpenseRow row) => _navigator.PushGroupDetailAsync(row.GroupId);

    [RelayCommand]
    private Task OpenBarAsync(ChartBar bar) => _navigator.PushGroupDetailAsync(bar.GroupId);

    [RelayCommand]
    private Task ShowAllGroupsAsync() => _navigator.ShowSectionAsync(AppSection.Groups);

    public async Task CheckSatisfactionAsync()
    {
        try
        {
            // The queue is flushed first, on every call, even when the prompt ends up not showing.
            await _feedback.FlushQueueAsync();
            // The prompt is shown only after a successful load with at least one group, only if it
            // is not already visible, and only if the feedback service allows it; it is then
            // marked as shown.
            if (ShowSatisfaction || !HasGroups || !string.IsNullOrEmpty(LoadError) || !await _feedback.ShouldShowSatisfactionAsync()) return;
            ShowSatisfaction = true;
            await _feedback.MarkSatisfactionShownAsync();
        }
        catch (Exception ex)
        {
            // Failures are only written to debug output, and the prompt stays hidden.
            System.Diagnostics.Debug.WriteLine($"Satisfaction check skipped: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task RateSatisfactionAsync(string? value)
    {
        // Only whole scores from 1 to 5 are accepted; any other value leaves the prompt open and
        // does nothing.
        if (!int.TryParse(value, out var score) || score is < 1 or > 5) return;
        ShowSatisfaction = false;
        await _feedbackDialogs.AfterScoreAsync(score);
    }

    [RelayCommand]
    private async Task DismissSatisfactionAsync()
    {
        // The prompt is hidden before the dismissal is recorded, so it disappears even if
        // recording the dismissal is slow.
        ShowSatisfaction = false;
        await _feedback.DismissSatisfactionAsync();
    }
}
