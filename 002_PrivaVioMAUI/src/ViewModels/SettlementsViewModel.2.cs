using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

[QueryProperty(nameof(GroupId), nameof(GroupId))]
public partial class SettlementsViewModel : ViewModelBase
{
    private readonly IApiService _apiService;
    private readonly IAuthService _authService;
    private readonly IDialogService _dialogs;
    private readonly AppDialogs _appDialogs;
    private readonly AppNavigator _navigator;
    private readonly IFeedbackPrompts _feedback;
    private readonly PrintDialog _print;
    private GroupDetailDto? _detail;
    private bool _isManager;
    private bool _isArchived;
    private readonly Dictionary<Guid, string> _actFor = new();

    /// <summary>
    /// False until the first load finishes, so the "all settled" state does not show before data
    /// arrives.
    /// </summary>
    public bool IsSettled => IsLoaded && !HasSuggestions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettled))]
    private bool hasSuggestions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettled))]
    private bool isLoaded;

    [ObservableProperty]
    private bool hasHistory;

    [ObservableProperty]
    private string groupId = string.Empty;

    [ObservableProperty]
    private string currency = "EUR";

    [ObservableProperty]
    private string groupName = string.Empty;

    [ObservableProperty]
    private bool showHistoryFilters;

    [ObservableProperty]
    private string historySummary = string.Empty;

    [ObservableProperty]
    private bool hasFilteredHistory;

    [ObservableProperty]
    private int selectedPersonIndex;

    [ObservableProperty]
    private int selectedPeriodIndex;

    private readonly List<SettlementHistoryRow> _allHistory = new();
    /// <summary>
    /// Parallel to PersonOptions: the same index means the same entry, and index 0 is null for
    /// everyone.
    /// </summary>
    private readonly List<Guid?> _personFilterIds = new();

    public ObservableCollection<string> PersonOptions { get; } = new();

    public ObservableCollection<string> PeriodOptions { get; } = new();

    [ObservableProperty]
    private string summary = string.Empty;

    public ObservableCollection<SettlementRow> Suggestions { get; } = new();

    public ObservableCollection<SettlementHistoryRow> History { get; } = new();

    public SettlementsViewModel(
        IApiService apiService,
        IAuthService authService,
        IDialogService dialogs,
        AppDialogs appDialogs,
        ILocalizationService localization,
        AppNavigator navigator,
        IFeedbackPrompts feedback,
        PrintDialog print) : base(localization)
    {
        _print = print;
        _feedback = feedback;
        _apiService = apiService;
        _authService = authService;
        _dialogs = dialogs;
        _appDialogs = appDialogs;
        _navigator = navigator;
    }

    private Guid MeId
    {
        get
        {
            var id = _authService.CurrentUserId;
            // An unparseable or missing user id yields Guid.Empty instead of throwing.
            return Guid.TryParse(id, out var parsed) ? parsed : Guid.Empty;
        }
    }

    /// <summary>
    /// The load starts without being awaited, so setting GroupId returns before data arrives; a
    /// later GroupId change during a running load is skipped by the IsBusy guard.
    /// </summary>
    partial void OnGroupIdChanged(string value) => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (string.IsNullOrEmpty(GroupId) || IsBusy) return;

        IsBusy = true;
        try
        {
            var detailTask = _apiService.GetAsync<GroupDetailDto>($"groups/{GroupId}");
            var suggestionTask =
                _apiService.GetAsync<List<SettlementSuggestionDto>>(
                    $"settlements/group/{GroupId}/suggestions");
            var historyTask =
                _apiService.GetAsync<List<SettlementDto>>($"settlements/group/{GroupId}");

            // The three requests run concurrently; after WhenAll, .Result no longer blocks. If any
            // request throws, the exception leaves the method, and the finally block still clears
            // IsBusy and sets IsLoaded.
            await Task.WhenAll(detailTask, suggestionTask, historyTask);

            var detail = detailTask.Result;
            _detail = detail;

            if (detail is not null)
            {
                Currency = detail.Currency;
                GroupName = detail.Name;
                // Owner and Admin manage the group.
                _isManager = detail.CurrentUserRole is "Owner" or "Admin";
                _isArchived = detail.IsArchived;
            }

            var me = MeId;
            // ToDictionary throws on duplicate UserIds, so member ids must be unique.
            var photos = (detail?.Members ?? [])
                .ToDictionary(m => m.UserId, m => m.AvatarUrl);

            // Who may act in whose name: only managed members the user
            // manages, never a full member whose own access decides.
            _actFor.Clear();
            foreach (var member in detail?.Members ?? [])
                if (member.IsManaged && member.CanManage)
                    _actFor[member.UserId] = member.DisplayName;
            Suggestions.Clear();
            // Rows that involve the user sort first because true orders before false when
            // descending; within each group, larger amounts come first.
            foreach (var s in (suggestionTask.Result ?? [])
                .OrderByDescending(s => s.FromUserId == me
                    || s.ToUserId == me)
                .ThenByDescending(s => s.Amount))
            {
                // The four roles are checked in order and exclude each other: paying yourself,
                // receiving yourself, acting for a managed payer (iReceive), then acting for a
                // managed receiver. If both parties are managed, acting for the payer wins.
                var iPay = s.FromUserId == me;
                var iReceive = !iPay && s.ToUserId != me
                    && _actFor.ContainsKey(s.FromUserId);
                var forReceiver = !iPay && s.ToUserId != me
                    && !iReceive
                    && _actFor.ContainsKey(s.ToUserId);
                // Rows involving the user stay non-actionable in archived groups, and
                // RecordSuggestionAsync returns at once for them.
                var involves = (iPay || s.ToUserId == me) || iReceive || forReceiver;

                var row = new SettlementRow
                {
                    Source = s,
                    AmountText = Localization.FormatMoney(s.Amount, Currency),
                    InvolvesMe = involves && !_isArchived,
                    IsMyDebt = iPay || iReceive,
                    ActForPayer = iReceive,
                    ActForReceiver = forReceiver,
                    Sentence = iPay
                        ? string.Format(T("you_pay_person"), s.ToUserName)
                        : s.ToUserId == me
                            ? string.Format(T("person_pays_you"), s.FromUserName)
                            : string.Format(T("person_pays_person"),
                                s.FromUserName, s.ToUserName),
                    ActionText = iPay ? T("pay_now")
                        : s.ToUserId == me ? T("mark_received")
                        : iReceive ? T("record_payment_short")
                        : forReceiver ? T("mark_received")
                        : string.Empty,
                    WaitingText = involves
                        ? string.Empty
                        : string.Format(T("waiting_for_parties"),
                            s.FromUserName, s.ToUserName),
                };
                // Marks on whose behalf the user would act, so the sentence differs from the
                // user's own payments.
                if (iReceive || forReceiver)
                    row.Sentence += " · "
                        + string.Format(T("you_handle_person"),
                            iReceive ? s.FromUserName : s.ToUserName);
                // Desselben Mitglieds Foto wie auf der Übersicht.
                MemberPhotos.Load(_authService, photos.GetValueOrDefault(s.FromUserId), image => row.FromPhoto = image);
                MemberPhotos.Load(_authService, photos.GetValueOrDefault(s.ToUserId), image => row.ToPhoto = image);
                Suggestions.Add(row);
            }

            _allHistory.Clear();
            foreach (var s in historyTask.Result ?? [])
            {
                var meta = Localization.FormatDate(s.SettlementDate);
                if (!string.IsNullOrWhiteSpace(s.CreatedByUserName))
                    meta += " · " + string.Format(T("recorded_by"),
                        s.CreatedByUserName);
                if (!string.IsNullOrWhiteSpace(s.PaymentMethod))
                    meta += " · " + s.PaymentMethod;
                if (s.UpdatedAt is not null)
                    meta += " · " + T("changed");

                // Allowance entries are not payments between members. They are shown read-only,
                // without a status, and can never be confirmed or changed. A deduction shows a
                // minus sign and swaps the name order.
                if (s.AllowanceKind is not null)
                {
                    var expense = s.AllowanceKind == "deduction";
                    _allHistory.Add(new SettlementHistoryRow
                    {
                        Source = s,
                        Title = string.Format(T($"pocket_row_{s.AllowanceKind}"),
                            expense ? s.ToUserName : s.FromUserName,
                            expense ? s.FromUserName : s.ToUserName),
                        AmountText = (expense ? "−" : "+")
                            + Localization.FormatMoney(s.Amount, s.Currency),
                        MetaText = string.IsNullOrWhiteSpace(s.Notes)
                            ? Localization.FormatDate(s.SettlementDate)
                            : Localization.FormatDate(s.SettlementDate) + " · " + s.Notes,
                        CanChange = false,
                        StatusText = string.Empty,
                        StatusColor = Brand.TextSecondary,
                        CanConfirm = false,
                    });
                    continue;
                }

                // The party who recorded the payment may fix the entry, the
                // receiving party confirms it.
                var iReceive = s.ToUserId == me
                    || _actFor.ContainsKey(s.ToUserId);
                var row = new SettlementHistoryRow
                {
                    Source = s,
                    Title = string.Format(T("person_paid_person"),
                        s.FromUserName, s.ToUserName),
                    AmountText = Localization.FormatMoney(s.Amount, s.Currency),
                    MetaText = meta,
                    CanChange = !_isArchived && (_isManager
                        || s.FromUserId == me || s.ToUserId == me
                        || s.CreatedByUserId == me
                        || _actFor.ContainsKey(s.FromUserId)
                        || _actFor.ContainsKey(s.ToUserId)),
                    StatusText = s.Status switch
                    {
                        "reported" => iReceive
                            ? T("payment_reported_to_you")
                            : string.Format(T("payment_reported_waiting"),
                                s.ToUserName),
                        "rejected" => string.IsNullOrWhiteSpace(s.RejectReason)
                            ? T("payment_rejected")
                            : T("payment_rejected") + ": " + s.RejectReason,
                        _ => string.Empty,
                    },
                    StatusColor = s.Status == "rejected"
                        ? Brand.Danger
                        : s.Status == "reported"
                            ? Brand.CoralPressed
                            : Brand.TextSecondary,
                    CanConfirm = !_isArchived
                        && s.Status == "reported" && iReceive,
                };
                _allHistory.Add(row);
            }

            HasSuggestions = Suggestions.Count > 0;
            HasHistory = _allHistory.Count > 0;
            // Filters are only worth showing with more than one entry.
            ShowHistoryFilters = _allHistory.Count > 1;
            // Filters must be rebuilt before filtering, because ApplyHistoryFilter reads
            // _personFilterIds by index.
            BuildHistoryFilters(detail);
            // Called explicitly because the generated property setters only run
            // OnSelectedPersonIndexChanged when the index value actually changes, and the history
            // must refresh even when the selection stays the same.
            ApplyHistoryFilter();

            Summary = HasSuggestions
                ? string.Format(T("settle_summary"), Suggestions.Count)
                : T("settle_all_done");
        }
        finally
        {
            IsBusy = false;
            IsLoaded = true;
        }
    }

    [RelayCommand]
    private async Task RecordSuggestionAsync(SettlementRow row)
    {
        if (!row.InvolvesMe) return;

        // The third argument is true when acting for the payer, false when acting for the
        // receiver, and null for the user's own payment.
        var onBehalf = row.ActForPayer
            ? row.Source.FromUserName
            : row.ActForReceiver ? row.Source.ToUserName : null;

        var recorded = await _appDialogs.RecordPaymentAsync(
            Guid.Parse(GroupId), GroupName, Currency, row.Source,
            MeId, row.FromPhoto, row.ToPhoto,
            row.ActForPayer ? true : row.ActForReceiver ? false : (bool?)null,
            onBehalf);

        if (!recorded) return;

        // The reload has to finish first, because the alert chosen below depends on the new
        // HasSuggestions.
        await LoadAsync();
        if (!HasSuggestions)
        {
            // Die Gruppe ist ausgeglichen – einmal der glückliche Moment
            // nach der Zahlung.
            await _dialogs.AlertAsync(
                T("all_settled_title"),
                T("all_settled_body"),
                Dialogs.DialogKind.Success);
            await _feedback.OnHappyMomentAsync();
        }
        else
        {
            await _dialogs.AlertAsync(
                T("payment_recorded_title"),
                T("payment_recorded_body"),
                Dialogs.DialogKind.Success);
        }
    }

    private void BuildHistoryFilters(GroupDetailDto? detail)
    {
        // The selected person is remembered by id rather than index, so the choice survives a
        // reload even if names are added or reordered.
        var previousPerson = SelectedPersonIndex >= 0
            && SelectedPersonIndex < _personFilterIds.Count
            ? _personFilterIds[SelectedPersonIndex]
            : null;

        _personFilterIds.Clear();
        PersonOptions.Clear();
        _personFilterIds.Add(null);
        PersonOptions.Add(T("filter_everyone"));

        // Current members are added first so their display names win; TryAdd only adds people
        // found in history who are no longer members.
        var names = new Dictionary<Guid, string>();
        foreach (var member in detail?.Members ?? [])
            names[member.UserId] = member.DisplayName;
        foreach (var row in _allHistory)
        {
            names.TryAdd(row.Source.FromUserId, row.Source.FromUserName);
            names.TryAdd(row.Source.ToUserId, row.Source.ToUserName);
        }

        var me = MeId;
        foreach (var (userId, name) in names
            .OrderByDescending(p => p.Key == me)
            .ThenBy(p => p.Value))
        {
            _personFilterIds.Add(userId);
            PersonOptions.Add(userId == me ? $"{name} ({T("you")})" : name);
        }

        // Period options are added once, and their order must match the indexes 1 to 3 in
        // ApplyHistoryFilter's switch.
        if (PeriodOptions.Count == 0)
        {
            PeriodOptions.Add(T("period_all"));
            PeriodOptions.Add(T("period_this_month"));
            PeriodOptions.Add(T("period_last_3_months"));
            PeriodOptions.Add(T("period_this_year"));
        }

        // A null id (everyone) sits at index 0; a person who is no longer listed also falls back
        // to 0.
        var index = _personFilterIds.IndexOf(previousPerson);
        SelectedPersonIndex = index < 0 ? 0 : index;
        // A picker can report -1 when nothing is selected; it is reset to "all periods".
        if (SelectedPeriodIndex < 0) SelectedPeriodIndex = 0;
    }

    partial void OnSelectedPersonIndexChanged(int value) => ApplyHistoryFilter();

    partial void OnSelectedPeriodIndexChanged(int value) => ApplyHistoryFilter();

    private void ApplyHistoryFilter()
    {
        // Index 0 (everyone) and any out-of-range index apply no person filter.
        var personId = SelectedPersonIndex > 0
            && SelectedPersonIndex < _personFilterIds.Count
            ? _personFilterIds[SelectedPersonIndex]
            : null;

        var now = DateTime.Now;
        // Boundaries are local midnights. On day 31 of month 5, "last 3 months" starts on the last
        // day of month 2, because AddMonths clamps to the month's length.
        DateTime? from = SelectedPeriodIndex switch
        {
            1 => new DateTime(now.Year, now.Month, 1),
            2 => now.Date.AddMonths(-3),
            3 => new DateTime(now.Year, 1, 1),
            _ => null,
        };

        var filtered = _allHistory
            .Where(h => (personId is null
                || h.Source.FromUserId == personId
                || h.Source.ToUserId == personId)
                && (from is null || h.Source.SettlementDate.ToLocalTime() >= from))
            .ToList();

        History.Clear();
        foreach (var row in filtered) History.Add(row);

        HasFilteredHistory = filtered.Count > 0;
        HistorySummary = filtered.Count == 0
            ? T("no_payments_in_filter")
            : string.Format(T("payments_count_total"), filtered.Count,
                Localization.FormatMoney(filtered.Sum(r => r.Source.Amount), Currency));
    }

    [RelayCommand]
    private async Task OpenHistoryAsync(SettlementHistoryRow row)
    {
        var s = row.Source;

        var details = DetailsView.Create(
            (T("from"), s.FromUserName),
            (T("to"), s.ToUserName),
            (T("amount"), row.AmountText),
            (T("date"), Localization.FormatDate(s.SettlementDate)));

        // With no allowed action, only an information dialog is shown.
        if (!row.CanChange && !row.CanConfirm)
        {
            await _dialogs.ShowAsync(new DialogPage(
                row.Title,
                T("payment_change_forbidden"),
                Dialogs.DialogKind.Info,
                details,
                [new DialogButton("ok", T("ok"),
                    DialogButtonRole.Primary)]));
            return;
        }

        var options = new List<DialogOption>();
        if (row.CanConfirm)
        {
            options.Add(new DialogOption(
                "confirm", T("payment_confirm"), "\uE226",
                false, T("payment_confirm_hint")));
            options.Add(new DialogOption(
                "reject", T("payment_reject"), "\uE07B",
                false, T("payment_reject_hint")));
        }
        if (row.CanChange)
        {
            options.Add(new DialogOption(
                "amount",
                s.Status == "rejected"
                    ? T("payment_report_again")
                    : T("change_amount"),
                "\uE1F9", false, T("change_amount_hint")));
            options.Add(new DialogOption(
                "undo", T("undo_payment"), "\uE18E",
                true, T("undo_payment_hint")));
        }

        var statusLine = row.HasStatus
            ? $"{row.AmountText} · {Localization.FormatDate(s.SettlementDate)}\n{row.StatusText}"
            : row.AmountText + " · " + Localization.FormatDate(s.SettlementDate);

        var choice = await _dialogs.ChooseAsync(row.Title, options, statusLine);
        switch (choice)
        {
            case "confirm":
            {
                var confirmed = await _apiService.PostAsync<object, SettlementDto>(
                    $"settlements/{s.Id}/confirm", new { });
                if (confirmed is null)
                {
                    await _dialogs.ErrorAsync(_apiService.LastError);
                    return;
                }
                DataChangeTracker.MarkChanged();
                await LoadAsync();
                break;
            }
            case "reject":
            {
                var reason = await _dialogs.PromptAsync(
                    T("payment_reject"),
                    T("payment_reject_reason"),
                    string.Format(T("payment_reject_message"),
                        s.FromUserName, row.AmountText),
                    accept: T("payment_reject"));
                // A null reason means the dialog was cancelled, and nothing is sent.
                if (reason is null) return;

                var updated = await _apiService.PostAsync<RejectSettlementRequest,
                    SettlementDto>($"settlements/{s.Id}/reject",
                    new RejectSettlementRequest(reason));
                if (updated is null)
                {
                    await _dialogs.ErrorAsync(_apiService.LastError);
                    return;
                }
                DataChangeTracker.MarkChanged();
                await LoadAsync();
                break;
            }
            case "amount":
            {
                var amountText = await _dialogs.PromptAsync(
                    T("change_amount"),
                    $"{T("amount")} ({Localization.CurrencySymbol(s.Currency)})",
                    string.Format(T("change_amount_message"),
                        s.FromUserName, s.ToUserName),
                    s.Amount.ToString("0.00", Localization.Culture),
                    keyboard: Microsoft.Maui.Keyboard.Numeric,
                    accept: T("save"),
                    validate: value => AmountParser.TryParse(value, out var parsed)
                        && parsed > 0 ? null : T("amount_invalid"),
                    icon: "\uE056");

                // The prompt returns text, so it is parsed again here; null means the user
                // cancelled.
                if (amountText is null
                    || !AmountParser.TryParse(amountText, out var amount))
                    return;

                var updated = await _apiService.PutAsync<UpdateSettlementRequest, SettlementDto>(
                    $"settlements/{s.Id}",
                    new UpdateSettlementRequest(Math.Round(amount, 2), null));

                if (updated is null)
                {
                    await _dialogs.ErrorAsync(_apiService.LastError);
                    return;
                }
                DataChangeTracker.MarkChanged();
                await LoadAsync();
                break;
            }
            case "undo":
            {
                var undo = await _dialogs.ConfirmAsync(
                    T("undo_payment_title"),
                    T("undo_payment_body"),
                    T("undo_payment"),
                    destructive: true,
                    details: details);
                if (!undo) return;

                if (!await _apiService.DeleteAsync($"settlements/{s.Id}"))
                {
                    await _dialogs.ErrorAsync(_apiService.LastError);
                    return;
                }
                DataChangeTracker.MarkChanged();
                await LoadAsync();
                break;
            }
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // The payments list of the group.
        if (_detail is not null)
            await _print.ShowAsync(_detail, new PrintPreset("payments", null, null));
    }

    [RelayCommand]
    private async Task ShareStatusAsync()
    {
        // Sharing needs at least one open suggestion.
        if (Suggestions.Count == 0) return;
        await _appDialogs.ShareStatusAsync(
            Guid.Parse(GroupId), GroupName, Currency,
            Suggestions.Select(r => r.Source).ToList());
    }

    [RelayCommand]
    private Task BackAsync() => _navigator.PopAsync();

    public string FormatAmount(decimal amount) => Localization.FormatMoney(amount, Currency);
}
