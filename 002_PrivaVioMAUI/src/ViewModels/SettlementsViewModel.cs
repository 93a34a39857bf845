/*
 * Drives a group's settlement screen. Setting GroupId starts a load that fetches the group detail,
 * the suggested payments and the recorded payments in parallel, then turns each into display rows
 * for the signed-in user. The load also sets _detail, _actFor, _isManager and _isArchived, which
 * later rows and commands read. History rows go into _allHistory, and the person and period
 * filters copy a subset into History. The commands record a suggestion or confirm, reject, change
 * or undo a recorded payment, and each success reloads through LoadAsync.
 */
using System.Collections.ObjectModel;
using PrivaVio.Core.DTOs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.Graphics;

namespace PrivaVio.MAUI.ViewModels;

[QueryProperty(nameof(GroupId), "GroupId")]
public partial class SettlementsViewModel : ViewModelBase
{
    private readonly IApiService _apiService;
    private readonly IAuthService _authService;
    private readonly IDialogService _dialogs;
    private readonly AppDialogs _appDialogs;
    private readonly AppNavigator _navigator;
    private readonly IFeedbackPrompts _feedback;
    private readonly Dialogs.PrintDialog _print;
    /// <summary>
    /// Last loaded group detail, kept so PrintAsync can print it; null before a load and after a
    /// load that returned no detail.
    /// </summary>
    private GroupDetailDto? _detail;

    /// <summary>Managed members the signed-in user acts for, by id, with their names.</summary>
    private readonly Dictionary<Guid, string> _actFor = new();
    // Owners and admins may change any recorded payment.
    private bool _isManager;
    /// <summary>
    /// Taken from the last detail; when true, no suggestion or history row offers an action. If a
    /// load returns no detail, this and _isManager keep their earlier values.
    /// </summary>
    private bool _isArchived;

    /// <summary>
    /// Filled from the "GroupId" navigation query; each change starts a load through
    /// OnGroupIdChanged.
    /// </summary>
    [ObservableProperty] private string groupId = string.Empty;
    [ObservableProperty] private string currency = "EUR";
    [ObservableProperty] private string groupName = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsSettled))] private bool hasSuggestions;

    /// <summary>"Settled up" only holds once it's known: false while loading and after a failed load.</summary>
    public bool IsSettled => IsLoaded && !HasSuggestions;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsSettled))] private bool isLoaded;
    [ObservableProperty] private bool hasHistory;
    [ObservableProperty] private bool showHistoryFilters;

    /// <summary>History filters: any person and a period.</summary>
    public ObservableCollection<string> PersonOptions { get; } = new();
    public ObservableCollection<string> PeriodOptions { get; } = new();
    [ObservableProperty] private int selectedPersonIndex;
    [ObservableProperty] private int selectedPeriodIndex;
    [ObservableProperty] private string historySummary = string.Empty;
    [ObservableProperty] private bool hasFilteredHistory;
    /// <summary>
    /// Every history row from the last load; History holds only the rows that pass the current
    /// filters.
    /// </summary>
    private readonly List<SettlementHistoryRow> _allHistory = new();
    /// <summary>
    /// Runs parallel to PersonOptions: index 0 is null for everyone, and each later index holds the
    /// user id shown at the same position.
    /// </summary>
    private readonly List<Guid?> _personFilterIds = new();

    [ObservableProperty] private string summary = string.Empty;

    public ObservableCollection<SettlementRow> Suggestions { get; } = new();
    public ObservableCollection<SettlementHistoryRow> History { get; } = new();

    public SettlementsViewModel(IApiService apiService, IAuthService authService, IDialogService dialogs,
        AppDialogs appDialogs, ILocalizationService localization, AppNavigator navigator,
        IFeedbackPrompts feedback, Dialogs.PrintDialog print) : base(localization)
    {
        _print = print;
        _feedback = feedback;
        _apiService = apiService;
        _authService = authService;
        _dialogs = dialogs;
        _appDialogs = appDialogs;
        _navigator = navigator;
    }

    /// <summary>
    /// Starts the load without awaiting it, so the setter returns before any data arrives.
    /// </summary>
    partial void OnGroupIdChanged(string value) => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A load asked for while another is running is dropped, not queued.
        if (string.IsNullOrEmpty(GroupId) || IsBusy) return;
        IsBusy = true;
        try
        {
            // Guid.Empty when the stored user id doesn't parse, so no row then counts as the
            // user's own.
            var myId = MeId;
            var detailTask = _apiService.GetAsync<GroupDetailDto>($"groups/{GroupId}");
            var suggestionsTask = _apiService.GetAsync<List<SettlementSuggestionDto>>($"settlements/group/{GroupId}/suggestions");
            var historyTask = _apiService.GetAsync<List<SettlementDto>>($"settlements/group/{GroupId}");
            // The three requests run at once; after WhenAll each Result is already complete and
            // doesn't block. If any request throws, the exception leaves this method after IsBusy
            // is reset.
            await Task.WhenAll(detailTask, suggestionsTask, historyTask);

            var detail = detailTask.Result;
            _detail = detail;
            if (detail != null)
            {
                Currency = detail.Currency;
                GroupName = detail.Name;
                _isManager = detail.CurrentUserRole is "Owner" or "Admin";
                _isArchived = detail.IsArchived;
            }

            // ToDictionary throws if two members share a UserId; users missing from the map get a
            // null avatar through GetValueOrDefault.
            var avatarByUser = (detail?.Members ?? new List<GroupMemberDto>()).ToDictionary(m => m.UserId, m => m.AvatarUrl);
            _actFor.Clear();
            // Only members that are both managed and manageable by the user are acted for; the map
            // is rebuilt on every load.
            foreach (var m in detail?.Members ?? new List<GroupMemberDto>())
                if (m.IsManaged && m.CanManage) _actFor[m.UserId] = m.DisplayName;

            // Where I'm involved comes first, larger amounts before smaller ones.
            Suggestions.Clear();
            // True sorts before false, so rows involving the user come first. For example, rows
            // me→D 20, A→me 10 and B→C 50 come out in that order.
            foreach (var s in (suggestionsTask.Result ?? new List<SettlementSuggestionDto>())
                         .OrderByDescending(s => s.FromUserId == myId || s.ToUserId == myId)
                         .ThenByDescending(s => s.Amount))
            {
                var row = new SettlementRow
                {
                    Source = s,
                    AmountText = Localization.FormatMoney(s.Amount, Currency),
                };

                var iPay = s.FromUserId == myId;
                // Payments of managed members I act for are mine to record.
                var actingForPayer = !iPay && s.ToUserId != myId && _actFor.ContainsKey(s.FromUserId);
                var actingForReceiver = !iPay && s.ToUserId != myId && !actingForPayer && _actFor.ContainsKey(s.ToUserId);
                var involved = iPay || s.ToUserId == myId || actingForPayer || actingForReceiver;
                // Archived groups make every row read-only, and RecordSuggestionAsync then returns
                // at once.
                row.InvolvesMe = !_isArchived && involved;
                row.IsMyDebt = iPay || actingForPayer;
                row.ActForPayer = actingForPayer;
                row.ActForReceiver = actingForReceiver;
                // The user's own side takes precedence; a row between two other people names both
                // of them.
                row.Sentence = iPay
                    ? string.Format(T("you_pay_person"), s.ToUserName)
                    : s.ToUserId == myId
                        ? string.Format(T("person_pays_you"), s.FromUserName)
                        : string.Format(T("person_pays_person"), s.FromUserName, s.ToUserName);
                if (actingForPayer || actingForReceiver)
                    row.Sentence += " · " + string.Format(T("you_handle_person"), actingForPayer ? s.FromUserName : s.ToUserName);

                // Rows that don't involve the user get no action text, only the waiting text
                // below.
                row.ActionText = iPay
                    ? T("pay_now")
                    : s.ToUserId == myId
                        ? T("mark_received")
                        : actingForPayer
                            ? T("record_payment_short")
                            : actingForReceiver
                                ? T("mark_received")
                                : string.Empty;
                row.WaitingText = involved ? string.Empty : string.Format(T("waiting_for_parties"), s.FromUserName, s.ToUserName);
                // Photos arrive later through the callbacks, which set the row's properties after
                // it has been added to Suggestions.
                MemberPhotos.Load(_authService, avatarByUser.GetValueOrDefault(s.FromUserId), image => row.FromPhoto = image);
                MemberPhotos.Load(_authService, avatarByUser.GetValueOrDefault(s.ToUserId), image => row.ToPhoto = image);
                Suggestions.Add(row);
            }

            _allHistory.Clear();
            foreach (var s in historyTask.Result ?? new List<SettlementDto>())
            {
                var meta = Localization.FormatDate(s.SettlementDate);
                if (!string.IsNullOrWhiteSpace(s.CreatedByUserName))
                    meta += " · " + string.Format(T("recorded_by"), s.CreatedByUserName);
                if (!string.IsNullOrWhiteSpace(s.PaymentMethod)) meta += " · " + s.PaymentMethod;
                if (s.UpdatedAt != null) meta += " · " + T("changed");

                // Pocket entries get their own row shape. For "deduction" the receiver is the
                // person and the payer the giver, and the amount gets a minus sign; any other kind
                // flips both names and shows a plus sign. The title key is "pocket_row_" plus the
                // kind.
                if (s.AllowanceKind != null)
                {
                    var isDeduction = s.AllowanceKind == "deduction";
                    var personName = isDeduction ? s.ToUserName : s.FromUserName;
                    var giverName = isDeduction ? s.FromUserName : s.ToUserName;
                    var date = Localization.FormatDate(s.SettlementDate);
                    _allHistory.Add(new SettlementHistoryRow
                    {
                        Source = s,
                        Title = string.Format(T("pocket_row_" + s.AllowanceKind), personName, giverName),
                        AmountText = (isDeduction ? "−" : "+") + Localization.FormatMoney(s.Amount, s.Currency),
                        MetaText = string.IsNullOrWhiteSpace(s.Notes) ? date : date + " · " + s.Notes,
                        // Pocket entries can't be changed here.
                        CanChange = false,
                        StatusText = string.Empty,
                        StatusColor = Brand.TextSecondary,
                        CanConfirm = false,
                    });
                    continue;
                }
                // A payment counts as the user's when it goes to them or to a managed member they
                // act for; that decides the status wording and whether it can be confirmed.
                var mine = s.ToUserId == myId || _actFor.ContainsKey(s.ToUserId);
                _allHistory.Add(new SettlementHistoryRow
                {
                    Source = s,
                    Title = string.Format(T("person_paid_person"), s.FromUserName, s.ToUserName),
                    AmountText = Localization.FormatMoney(s.Amount, s.Currency),
                    MetaText = meta,
                    CanChange = !_isArchived && (_isManager || s.FromUserId == myId || s.ToUserId == myId
                        || s.CreatedByUserId == myId || _actFor.ContainsKey(s.FromUserId) || _actFor.ContainsKey(s.ToUserId)),
                    StatusText = s.Status switch
                    {
                        "reported" => mine ? T("payment_reported_to_you") : string.Format(T("payment_reported_waiting"), s.ToUserName),
                        "rejected" => string.IsNullOrWhiteSpace(s.RejectReason) ? T("payment_rejected") : T("payment_rejected") + ": " + s.RejectReason,
                        _ => string.Empty,
                    },
                    StatusColor = s.Status == "rejected" ? Brand.Danger : s.Status == "reported" ? Brand.CoralPressed : Brand.TextSecondary,
                    CanConfirm = !_isArchived && s.Status == "reported" && mine,
                });
            }

            HasSuggestions = Suggestions.Count > 0;
            HasHistory = _allHistory.Count > 0;
            // Filters are only shown once there are at least two entries to choose among.
            ShowHistoryFilters = _allHistory.Count > 1;
            // The filters have to be built after _allHistory is filled, because they take names
            // from it and ApplyHistoryFilter reads the rebuilt id list.
            BuildHistoryFilters(detail);
            ApplyHistoryFilter();
            Summary = HasSuggestions ? string.Format(T("settle_summary"), Suggestions.Count) : T("settle_all_done");
            // Only a load that got the suggestions counts as loaded, so a failed one never reads
            // as settled up.
            IsLoaded = suggestionsTask.Result is not null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RecordSuggestionAsync(SettlementRow row)
    {
        // Rows that don't involve the user, or any row in an archived group, can't be recorded
        // from here.
        if (!row.InvolvesMe) return;
        // When the user records for a managed member, that member is who both
        // parties get asked about – by name, not "the other one".
        var onBehalf = row.ActForPayer ? row.Source.FromUserName
            : row.ActForReceiver ? row.Source.ToUserName : null;
        // The flag passed here is true when acting for the payer, false when acting for the
        // receiver, and null when the user is a party.
        var recorded = await _appDialogs.RecordPaymentAsync(
            Guid.Parse(GroupId), GroupName, Currency, row.Source, MeId,
            row.FromPhoto, row.ToPhoto,
            row.ActForPayer ? true : row.ActForReceiver ? false : (bool?)null,
            onBehalf);
        // A cancelled or unsaved dialog leaves the screen as it is, with no reload.
        if (!recorded) return;

        // IsSettled is only read after the reload, so the "all settled" message reflects the
        // server's new state.
        await LoadAsync();
        if (IsSettled)
        {
            await _dialogs.AlertAsync(T("all_settled_title"), T("all_settled_body"), DialogKind.Success);
            await _feedback.OnHappyMomentAsync();
        }
        else
            await _dialogs.AlertAsync(T("payment_recorded_title"), T("payment_recorded_body"), DialogKind.Success);
    }

    /// <summary>Managers (and the people involved) can change or withdraw a payment.</summary>
    [RelayCommand]
    private async Task OpenHistoryAsync(SettlementHistoryRow row)
    {
        var s = row.Source;
        var details = DetailsView.Create(
            (T("from"), s.FromUserName),
            (T("to"), s.ToUserName),
            (T("amount"), row.AmountText),
            (T("date"), Localization.FormatDate(s.SettlementDate)));

        // Rows with no allowed action only get an informational dialog showing the payment
        // details.
        if (!row.CanChange && !row.CanConfirm)
        {
            await _dialogs.ShowAsync(new DialogPage(row.Title, T("payment_change_forbidden"), DialogKind.Info,
                details, new[] { new DialogButton("ok", T("ok"), DialogButtonRole.Primary) }, true, true, 480d));
            return;
        }

        // Confirm and reject appear only when CanConfirm is set, and change and undo only when
        // CanChange is set; a row can offer all four.
        var options = new List<DialogOption>();
        if (row.CanConfirm)
        {
            options.Add(new DialogOption("confirm", T("payment_confirm"), "\uE226", false, T("payment_confirm_hint")));
            options.Add(new DialogOption("reject", T("payment_reject"), "\uE07B", false, T("payment_reject_hint")));
        }
        if (row.CanChange)
        {
            // On a rejected payment the amount option is worded as reporting it again.
            options.Add(new DialogOption("amount", s.Status == "rejected" ? T("payment_report_again") : T("change_amount"), "\uE1F9", false, T("change_amount_hint")));
            options.Add(new DialogOption("undo", T("undo_payment"), "\uE18E", true, T("undo_payment_hint")));
        }

        // The subtitle adds the status line on a second line when the row has one.
        var choice = await _dialogs.ChooseAsync(row.Title, options, row.HasStatus
            ? $"{row.AmountText} · {Localization.FormatDate(s.SettlementDate)}\n{row.StatusText}"
            : row.AmountText + " · " + Localization.FormatDate(s.SettlementDate));

        // Any other result, such as a dismissed chooser, falls through every branch and changes
        // nothing.
        if (choice == "confirm")
        {
            var confirmed = await _apiService.PostAsync<object, SettlementDto>($"settlements/{s.Id}/confirm", new { });
            // A null response shows the API's last error and skips both the change mark and the
            // reload.
            if (confirmed == null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
            DataChangeTracker.MarkChanged();
            await LoadAsync();
        }
        else if (choice == "reject")
        {
            var reason = await _dialogs.PromptAsync(
                T("payment_reject"),
                T("payment_reject_reason"),
                string.Format(T("payment_reject_message"), s.FromUserName, row.AmountText),
                confirmText: T("payment_reject"));
            // A null reason means the prompt was cancelled, so nothing is sent.
            if (reason == null) return;
            var rejected = await _apiService.PostAsync<RejectSettlementRequest, SettlementDto>(
                $"settlements/{s.Id}/reject", new RejectSettlementRequest(reason));
            if (rejected == null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
            DataChangeTracker.MarkChanged();
            await LoadAsync();
        }
        else if (choice == "amount")
        {
            var text = await _dialogs.PromptAsync(
                T("change_amount"), T("amount") + " (" + Localization.CurrencySymbol(s.Currency) + ")",
                string.Format(T("change_amount_message"), s.FromUserName, s.ToUserName),
                s.Amount.ToString("0.00", Localization.Culture),
                keyboard: Keyboard.Numeric, confirmText: T("save"),
                validate: value => AmountParser.TryParse(value, out var parsed) && parsed > 0 ? null : T("amount_invalid"),
                icon: "\uE056");
            // The text is parsed again here to get the decimal value that gets sent.
            if (text == null || !AmountParser.TryParse(text, out var amount)) return;

            var updated = await _apiService.PutAsync<UpdateSettlementRequest, SettlementDto>(
                $"settlements/{s.Id}", new UpdateSettlementRequest(Math.Round(amount, 2), null));
            if (updated == null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
            DataChangeTracker.MarkChanged();
            await LoadAsync();
        }
        else if (choice == "undo")
        {
            var ok = await _dialogs.ConfirmAsync(T("undo_payment_title"), T("undo_payment_body"),
                T("undo_payment"), null, destructive: true, details: details);
            if (!ok) return;
            // The delete call reports success as a bool, and false shows the API's last error.
            if (!await _apiService.DeleteAsync($"settlements/{s.Id}")) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
            DataChangeTracker.MarkChanged();
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // Nothing happens until a load has returned a group detail.
        if (_detail != null)
            await _print.ShowAsync(_detail, new Dialogs.PrintPreset("payments"));
    }

    [RelayCommand]
    private async Task ShareStatusAsync()
    {
        // Sharing needs at least one open suggestion; the rows are passed in their current display
        // order.
        if (Suggestions.Count == 0) return;
        await _appDialogs.ShareStatusAsync(Guid.Parse(GroupId), GroupName, Currency,
            Suggestions.Select(r => r.Source).ToList());
    }

    [RelayCommand]
    private Task BackAsync() => _navigator.PopAsync();

    private Guid MeId => Guid.TryParse(_authService.CurrentUserId, out var id) ? id : Guid.Empty;

    /// <summary>Group currency, not the device culture: "405,00 €" must never read like "405 kr".</summary>
    public string FormatAmount(decimal amount) => Localization.FormatMoney(amount, Currency);

    private void BuildHistoryFilters(GroupDetailDto? detail)
    {
        // Remembers the selected person's id, or null for everyone or an out-of-range index, so
        // the choice survives the rebuild.
        var before = _personFilterIds.Count > SelectedPersonIndex && SelectedPersonIndex >= 0
            ? _personFilterIds[SelectedPersonIndex] : null;

        _personFilterIds.Clear();
        PersonOptions.Clear();
        _personFilterIds.Add(null);
        PersonOptions.Add(T("filter_everyone"));

        // Member names come first; TryAdd then adds people known only from history, such as former
        // members, without overwriting those names.
        var known = new Dictionary<Guid, string>();
        foreach (var m in detail?.Members ?? new List<GroupMemberDto>()) known[m.UserId] = m.DisplayName;
        foreach (var h in _allHistory)
        {
            known.TryAdd(h.Source.FromUserId, h.Source.FromUserName);
            known.TryAdd(h.Source.ToUserId, h.Source.ToUserName);
        }
        var me = MeId;
        // The user sorts first, then everyone else by name, and the user's own entry is marked
        // with the word for "you".
        foreach (var (id, name) in known.OrderByDescending(p => p.Key == me).ThenBy(p => p.Value))
        {
            _personFilterIds.Add(id);
            PersonOptions.Add(id == me ? $"{name} ({T("you")})" : name);
        }

        // Period options are fixed, so they are added only once, and their order matches the
        // switch in ApplyHistoryFilter.
        if (PeriodOptions.Count == 0)
        {
            PeriodOptions.Add(T("period_all"));
            PeriodOptions.Add(T("period_this_month"));
            PeriodOptions.Add(T("period_last_3_months"));
            PeriodOptions.Add(T("period_this_year"));
        }

        // A null remembered id finds index 0 (everyone), and a person no longer present gives -1,
        // which also falls back to 0.
        var keep = _personFilterIds.IndexOf(before);
        SelectedPersonIndex = keep < 0 ? 0 : keep;
        if (SelectedPeriodIndex < 0) SelectedPeriodIndex = 0;
    }

    /// <summary>Filters what <see cref="History"/> shows – rebuilt on every pick change.</summary>
    partial void OnSelectedPersonIndexChanged(int value) => ApplyHistoryFilter();
    partial void OnSelectedPeriodIndexChanged(int value) => ApplyHistoryFilter();

    private void ApplyHistoryFilter()
    {
        // Index 0 or an index past the list means no person filter.
        Guid? personId = SelectedPersonIndex > 0 && SelectedPersonIndex < _personFilterIds.Count
            ? _personFilterIds[SelectedPersonIndex] : null;

        var now = DateTime.Now;
        // Index 1 starts on the first of this month, 2 at midnight on today's date three months
        // back, 3 on the first of January, and anything else means no lower bound.
        DateTime? from = SelectedPeriodIndex switch
        {
            1 => new DateTime(now.Year, now.Month, 1),
            2 => now.Date.AddMonths(-3),
            3 => new DateTime(now.Year, 1, 1),
            _ => null,
        };

        var visible = _allHistory.Where(h =>
            (personId == null || h.Source.FromUserId == personId || h.Source.ToUserId == personId) &&
            (from == null || h.Source.SettlementDate.ToLocalTime() >= from)).ToList();

        History.Clear();
        foreach (var h in visible) History.Add(h);
        HasFilteredHistory = visible.Count > 0;
        // Pocket entries add what PocketMoneyRules.CreditOf gives for their kind and amount, other
        // entries add their plain amount, and the total is formatted in the group currency.
        HistorySummary = visible.Count == 0
            ? T("no_payments_in_filter")
            : string.Format(T("payments_count_total"), visible.Count, Localization.FormatMoney(visible.Sum(r => r.Source.AllowanceKind is { } kind ? PrivaVio.Core.Services.PocketMoneyRules.CreditOf(kind, r.Source.Amount) : r.Source.Amount), Currency));
    }
}
