/*
 * Drives the expense form from load to save. InitializeAsync fetches the group and, when editing,
 * the expense; Fill then builds the member rows, pickers and field values. Afterwards, changes to
 * amount, split mode, rate, currency, selection or weights re-run Recalculate for a live share and
 * conversion preview. SaveAsync validates and builds one CreateExpenseRequest, sending it as a PUT
 * for an edit, as a recurring plan for a repeating cost, or through the offline queue for a new
 * one. The static NextRepeatPreset is read and cleared by the next form that initializes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Media;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Services;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;
using IAuthService = PrivaVio.MAUI.Services.IAuthService;

namespace PrivaVio.MAUI.ViewModels;

/// <summary>
/// The add/edit expense screen: AppNavigator pushes it and starts InitializeAsync with the group,
/// and optionally the expense to edit and the activity to add it to.
/// </summary>
public partial class AddExpenseViewModel : ViewModelBase
{
    /// <summary>A one-time repeat preset for the next expense form, e.g. "monthly" for a new recurring cost.</summary>
    public static string? NextRepeatPreset { get; set; }

    private readonly IApiService _apiService;
    private readonly IDialogService _dialogs;
    private readonly IAuthService _authService;
    private readonly IOfflineExpenseQueue _offline;
    private readonly AppNavigator _navigator;
    /// <summary>
    /// Set only when editing; SaveAsync reads it to tell whether an activity link is being removed.
    /// </summary>
    private ExpenseDto? _expense;
    /// <summary>
    /// Both lists line up with their pickers shifted by one, since item 0 of each picker is "none".
    /// </summary>
    private List<ExpenseCategoryDto> _categories = [];
    private List<ActivityDto> _activities = [];

    [ObservableProperty] private string groupId = string.Empty;
    [ObservableProperty] private string? expenseId;
    [ObservableProperty] private Guid? activityId;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsRepeating))] private string? repeatPreset;
    [ObservableProperty] private GroupDetailDto? groupDetail;
    [ObservableProperty] private string groupName = string.Empty;
    [ObservableProperty] private string pageTitle = string.Empty;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private string amountText = string.Empty;
    [ObservableProperty] private DateTime date = DateTime.Today;
    [ObservableProperty] private SelectableMember? payer;
    [ObservableProperty] private IReadOnlyList<string> categoryNames = [];
    [ObservableProperty] private int categoryIndex;
    [ObservableProperty] private IReadOnlyList<string> activityNames = [];
    [ObservableProperty] private int activityIndex;
    [ObservableProperty] private bool hasActivities;
    /// <summary>0 = equal split, 1 = weights, 2 = custom shares.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsWeights), nameof(IsCustom))] private int splitMode;
    [ObservableProperty] private string notes = string.Empty;
    [ObservableProperty] private IReadOnlyList<string> currencies = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsForeign))] private string currency = string.Empty;
    [ObservableProperty] private string rateText = string.Empty;
    [ObservableProperty] private string convertedText = string.Empty;
    /// <summary>
    /// While set, AmountText is not checked, and the amount is sent as 0 on create or as null on
    /// edit.
    /// </summary>
    [ObservableProperty] private bool amountPending;
    [ObservableProperty] private string estimateText = string.Empty;
    [ObservableProperty] private int repeatIndex;
    [ObservableProperty] private string? receiptPath;
    [ObservableProperty] private string receiptText = string.Empty;
    [ObservableProperty] private string descriptionError = string.Empty;
    [ObservableProperty] private string amountError = string.Empty;
    [ObservableProperty] private string formError = string.Empty;

    public ObservableCollection<SelectableMember> Members { get; } = [];
    public IReadOnlyList<string> SplitModes => [T("split_equal"), T("split_weights"), T("split_custom")];
    /// <summary>
    /// Built from AppDialogs.RepeatChoicesAll in its order, so RepeatIndex points into both lists
    /// alike.
    /// </summary>
    public IReadOnlyList<string> RepeatNames => AppDialogs.RepeatChoicesAll.Select(c => T("freq_" + c.Key)).ToList();
    public bool IsWeights => SplitMode == 1;
    public bool IsCustom => SplitMode == 2;
    public bool IsRepeating => RepeatPreset is not null;
    /// <summary>
    /// False until the group has loaded; the comparison ignores case, so "usd" against "USD" is not
    /// foreign.
    /// </summary>
    public bool IsForeign => GroupDetail is not null && !string.Equals(Currency, GroupDetail.Currency, StringComparison.OrdinalIgnoreCase);

    public AddExpenseViewModel(IApiService apiService, IDialogService dialogs, ILocalizationService localization,
        IAuthService authService, IOfflineExpenseQueue offline, AppNavigator navigator)
        : base(localization)
    {
        _apiService = apiService;
        _dialogs = dialogs;
        _authService = authService;
        _offline = offline;
        _navigator = navigator;
    }

    public async Task InitializeAsync(string groupId, string? expenseId = null, Guid? activityId = null)
    {
        GroupId = groupId;
        ExpenseId = expenseId;
        ActivityId = activityId;
        // The preset applies to this form only.
        RepeatPreset = NextRepeatPreset;
        NextRepeatPreset = null;
        PageTitle = T(expenseId is not null ? "edit_expense" : IsRepeating ? "rec_new_cost" : "add_expense");
        IsBusy = true;
        try
        {
            GroupDetail = await _apiService.GetAsync<GroupDetailDto>($"groups/{groupId}");
            if (GroupDetail is null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
            GroupName = GroupDetail.Name;
            // The expense is fetched only when editing; if that fails, the dialog shows and Fill
            // never runs, leaving the form empty.
            if (expenseId is not null && (_expense = await _apiService.GetAsync<ExpenseDto>($"expenses/{expenseId}")) is null)
            { await _dialogs.ErrorAsync(_apiService.LastError); return; }
            Fill(GroupDetail, _expense);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Members who left the group are only listed when the edited expense involves them. The lists
    /// are set before their selections, so each picker finds its item.
    /// </summary>
    private void Fill(GroupDetailDto group, ExpenseDto? e)
    {
        // If the user id does not parse, me stays Guid.Empty and the payer falls back to the first
        // listed member.
        Guid.TryParse(_authService.CurrentUserId, out var me);
        // Custom shares are stored in the group currency; a foreign expense shows them as entered.
        var rate = e?.OriginalCurrency is null ? 1m : e.ExchangeRate ?? 1m;
        // For a new expense both lifted comparisons are false, so only active members are listed.
        foreach (var m in group.Members.Where(m => m.Status != "left"
                     || e?.PaidByUserId == m.UserId || e?.Participants.Any(p => p.UserId == m.UserId) == true))
        {
            var part = e?.Participants.FirstOrDefault(p => p.UserId == m.UserId);
            var row = new SelectableMember
            {
                UserId = m.UserId,
                DisplayName = m.DisplayName,
                IsSelected = e is null || part is not null,
                WeightText = Number(part?.Weight ?? SplitWeights.Default),
                ShareText = part is null || e!.IsEqualSplit ? string.Empty : Number(Math.Round(part.Share / rate, 2)),
            };
            MemberPhotos.Load(_authService, m.AvatarUrl, image => row.Photo = image);
            row.PropertyChanged += (_, a) =>
            {
                // ShareText is not listened to, since custom shares are not part of the preview.
                if (a.PropertyName is nameof(SelectableMember.IsSelected) or nameof(SelectableMember.WeightText)) Recalculate();
            };
            Members.Add(row);
        }
        // An archived category stays available only when the edited expense already uses it, so
        // its picker entry is not lost.
        _categories = (group.Categories ?? []).Where(c => !c.IsArchived || c.Id == e?.CategoryId).ToList();
        CategoryNames = _categories.Select(c => CategoryLabels.Localize(Localization, c.Name)).Prepend(T("category_none")).ToList();
        _activities = group.Activities ?? [];
        ActivityNames = _activities.Select(a => a.Name).Prepend(T("activity_none")).ToList();
        HasActivities = _activities.Count > 0;
        Currencies = ExchangeRates.ExpenseCurrencies.Prepend(group.Currency).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The edited payer comes first, else the current user, else the first row; Payer is null
        // only when no member is listed.
        Payer = Members.FirstOrDefault(m => m.UserId == (e?.PaidByUserId ?? me)) ?? Members.FirstOrDefault();
        // FindIndex gives -1 when nothing matches, so "no category" lands on 0 ("none"); a match
        // at position 2 becomes 3.
        CategoryIndex = _categories.FindIndex(c => c.Id == e?.CategoryId) + 1;
        // An edited expense keeps its own activity; a new one takes the activity passed to
        // InitializeAsync.
        ActivityIndex = _activities.FindIndex(a => a.Id == (e?.ActivityId ?? ActivityId)) + 1;
        RepeatIndex = Math.Max(0, Array.FindIndex(AppDialogs.RepeatChoicesAll, c => c.Key == RepeatPreset));
        // Setting Currency runs OnCurrencyChanged, but IsBusy is still true here, so an edited
        // foreign expense keeps its stored rate instead of fetching today's.
        Currency = e?.OriginalCurrency ?? e?.Currency ?? group.Currency;
        if (e is null) return;
        Description = e.Description;
        // OriginalAmount is the amount as typed in a foreign currency; without one, the stored
        // amount is shown.
        AmountText = e.IsAmountPending ? string.Empty : Number(e.OriginalAmount ?? e.Amount);
        RateText = e.OriginalCurrency is null ? string.Empty : rate.ToString(CultureInfo.InvariantCulture);
        Date = e.ExpenseDate.Date;
        Notes = e.Notes ?? string.Empty;
        AmountPending = e.IsAmountPending;
        EstimateText = e.EstimatedAmount is { } estimate ? Number(estimate) : string.Empty;
        // Weighted when any participant carries a weight, otherwise custom shares.
        SplitMode = e.IsEqualSplit ? 0 : e.Participants.Any(p => p.Weight is not null) ? 1 : 2;
    }

    partial void OnAmountTextChanged(string value) => Recalculate();
    partial void OnSplitModeChanged(int value) => Recalculate();
    partial void OnRateTextChanged(string value) => Recalculate();

    /// <summary>A currency picked on the form fetches today's rate to the group currency.</summary>
    partial void OnCurrencyChanged(string value)
    {
        Recalculate();
        // The fetch is skipped while busy, that is during loading and saving.
        if (IsForeign && IsNotBusy) _ = LoadRateAsync();
    }

    private async Task LoadRateAsync()
    {
        var quote = await _apiService.GetAsync<ExchangeRateDto>($"exchange-rates/quote?from={Currency}&to={GroupDetail!.Currency}");
        if (quote is not null) RateText = quote.Rate.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Shows each selected member's part of an equal or weighted split, and a foreign amount in the group currency.</summary>
    private void Recalculate()
    {
        // An amount that is missing, not positive or above MaxAmount counts as 0, which blanks
        // every preview.
        var amount = Parse(AmountText) is decimal a && a > 0 && a <= ExpenseSplitValidator.MaxAmount ? a : 0m;
        var chosen = Members.Where(m => m.IsSelected).ToList();
        // In weights mode a weight that is missing or not positive counts as the default; in the
        // other modes every selected member gets the default, giving an equal split. Allocate
        // returns one share per chosen member, in the same order.
        var shares = SplitWeights.Allocate(amount, chosen
            .Select(m => IsWeights && Parse(m.WeightText) is decimal w && w > 0 ? w : SplitWeights.Default).ToList());
        // shares lines up with chosen, so IndexOf finds each selected row's own part.
        foreach (var m in Members)
            m.EqualShareText = m.IsSelected && !IsCustom && amount > 0
                ? Localization.FormatMoney(shares[chosen.IndexOf(m)], Currency) : string.Empty;
        // Shown only when the currency is foreign, the amount is positive and the rate parses to
        // more than 0.
        ConvertedText = IsForeign && amount > 0 && Parse(RateText) is decimal rate && rate > 0
            ? "≈ " + Localization.FormatMoney(ExchangeRates.Convert(amount, rate), GroupDetail!.Currency) : string.Empty;
    }

    [RelayCommand]
    private async Task PickReceiptAsync()
    {
        // Cancelling the picker returns null and leaves the form unchanged.
        var photo = await MediaPicker.Default.PickPhotoAsync(PhotoPicking.Receipt(T("receipt_add")));
        if (photo is null) return;
        var path = await ReceiptPhotos.KeepAsync(photo);
        ReceiptText = T(path is null ? "receipt_invalid" : "receipt_added");
        if (path is null) return;
        // The previous receipt copy is deleted only after a new one has been kept, so an invalid
        // pick leaves the old one in place.
        ReceiptPhotos.Delete(ReceiptPath);
        ReceiptPath = path;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Ignores a second tap while a save runs, and does nothing before the group has loaded.
        if (IsBusy || GroupDetail is not { } group) return;
        decimal amount = 0;
        FormError = string.Empty;
        DescriptionError = string.IsNullOrWhiteSpace(Description) ? T("field_required") : string.Empty;
        // With AmountPending the amount is not parsed and stays 0.
        AmountError = AmountPending || AmountParser.TryParse(AmountText, out amount) ? string.Empty : T("amount_invalid");
        if (DescriptionError.Length > 0 || AmountError.Length > 0) return;

        // The core's own rules: an amount that follows later needs an equal split in the group
        // currency; otherwise the split must fit the amount.
        var participants = Members.Where(m => m.IsSelected).Select(m => new ExpenseParticipantRequest(m.UserId,
            IsCustom ? Parse(m.ShareText) : null, IsWeights ? Parse(m.WeightText) : null)).ToList();
        // The participant list above reads a share only in custom mode and a weight only in
        // weights mode, with unparseable text becoming null. A pending amount fails first on an
        // empty selection; otherwise each rule answers null when satisfied, which ?? turns into an
        // empty FormError.
        FormError = (AmountPending
            ? participants.Count == 0 ? T("participants_required")
                : MessageOf(PendingAmountRules.ValidateCreate(participants, Currency, group.Currency, Parse(EstimateText)))
            : ExpenseSplitValidator.Validate(amount, participants, group.Members.Select(m => m.UserId).ToHashSet())) ?? string.Empty;
        if (FormError.Length > 0) return;

        // Picker index 0 means none, so item i maps to list entry i - 1.
        var category = CategoryIndex > 0 ? _categories[CategoryIndex - 1] : null;
        var activity = ActivityIndex > 0 ? _activities[ActivityIndex - 1] : null;
        var rate = IsForeign ? Parse(RateText) : null;
        var estimate = AmountPending ? PendingAmountRules.NormalizeEstimate(Parse(EstimateText)) : null;
        var request = new CreateExpenseRequest(group.Id, Description.Trim(), amount, participants, AppDialogs.AsUtcDate(Date),
            category?.Name, category?.Id, string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(), Payer?.UserId, activity?.Id,
            null, Currency, rate, AmountPending, estimate);
        IsBusy = true;
        try
        {
            if (ExpenseId is not null)
            {
                // The flag after ActivityId is true only when the loaded expense had an activity
                // and the picker now says none; a pending amount is sent as null.
                var update = new UpdateExpenseRequest(request.Description, AmountPending ? null : amount, participants,
                    request.ExpenseDate, request.Category, request.CategoryId, request.Notes, request.PaidByUserId,
                    request.ActivityId, _expense?.ActivityId is not null && activity is null, Currency, rate, estimate);
                if (await _apiService.PutAsync<UpdateExpenseRequest, ExpenseDto>($"expenses/{ExpenseId}", update) is null)
                { await _dialogs.ErrorAsync(_apiService.LastError); return; }
                await UploadReceiptAsync(Guid.Parse(ExpenseId));
                ExpenseHighlight.Mark(Guid.Parse(ExpenseId));
            }
            else if (IsRepeating)
            {
                var (_, frequency, interval) = AppDialogs.RepeatChoicesAll[Math.Max(0, RepeatIndex)];
                var created = await _apiService.PostAsync<CreateRecurringRequest, CreateRecurringResponse>($"groups/{group.Id}/recurring",
                    new CreateRecurringRequest("expense", frequency, interval, request.ExpenseDate!.Value, Expense: request));
                if (created is null)
                {
                    // A plan-limit error gets its own dialog tied to this group; any other failure
                    // shows the plain error.
                    if (PlanLimits.IsLimitCode(_apiService.LastErrorCode))
                        await PlanLimits.ShowLimitAsync(_dialogs, Localization, _apiService.LastErrorCode!, GroupId);
                    else await _dialogs.ErrorAsync(_apiService.LastError);
                    return;
                }
                // The receipt is attached to the first expense the plan created, if the response
                // names one.
                if (created.FirstExpenseId is { } first) await UploadReceiptAsync(first);
            }
            else
            {
                // A new expense goes through the offline queue, which posts it (and its receipt)
                // now or keeps it until the connection returns.
                Guid.TryParse(_authService.CurrentUserId, out var me);
                // The client id names the queued expense before the server assigns one, and marks
                // it for highlighting.
                var clientId = Guid.NewGuid();
                await _offline.AddAsync(new PendingExpense(clientId, me, group.Id, group.Name, request, Currency,
                    Payer?.DisplayName ?? string.Empty, DateTime.UtcNow, ReceiptPath: ReceiptPath));
                await _offline.FlushAsync();
                ExpenseHighlight.Mark(clientId);
            }
            DataChangeTracker.MarkChanged();
            await _navigator.PopAsync();
        }
        finally { IsBusy = false; }
    }

    private async Task UploadReceiptAsync(Guid expenseId)
    {
        if (ReceiptPath is null) return;
        await _apiService.PutBytesAsync<ExpenseDto>($"expenses/{expenseId}/receipt",
            await File.ReadAllBytesAsync(ReceiptPath), ReceiptPhotos.ContentTypeOf(ReceiptPath));
        ReceiptPhotos.Delete(ReceiptPath);
    }

    /// <summary>
    /// Up to two decimals in the app culture: 12.5 becomes "12,5" under a German culture, and 12
    /// stays "12".
    /// </summary>
    private string Number(decimal value) => value.ToString("0.##", Localization.Culture);

    private static decimal? Parse(string? text) => AmountParser.TryParse(text, out var value) ? value : null;

    /// <summary>The core's pending-amount rules answer with an object carrying code and message.</summary>
    private static string? MessageOf(object? problem) => problem?.GetType().GetProperty("message")?.GetValue(problem) as string;
}
