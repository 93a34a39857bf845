/*
 * Loads one group's detail and its settlement suggestions, then turns them into the view model's
 * bindable state: header, balances, member rows, the next settle-up action, activities, banners,
 * budget, plan limits and expense rows. LoadGroupDetailAsync is the entry point. It falls back to
 * a cached copy when the request failed for network reasons, and it sets GroupDetail before
 * calling RebuildExpenseRows, which reads it. Expense rows combine locally queued offline expenses
 * with either the recent expenses from the detail or the filtered full list fetched by
 * LoadAllExpensesAsync from _query. IsBusy blocks overlapping loads.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.Media;

namespace PrivaVio.MAUI.ViewModels;

public partial class GroupDetailViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task LoadGroupDetailAsync()
    {
        // When no group id is set or a load is already running, this returns before the try block,
        // so IsBusy and IsLoaded are left untouched.
        if (string.IsNullOrEmpty(GroupId) || IsBusy) return;
        IsBusy = true;
        try
        {
            // Both requests are started before either is awaited, so they run concurrently;
            // WhenAll then waits for both of them.
            var detailTask = _apiService.GetAsync<GroupDetailDto>($"groups/{GroupId}");
            var suggestionsTask = _apiService.GetAsync<List<SettlementSuggestionDto>>($"settlements/group/{GroupId}/suggestions");
            await Task.WhenAll(detailTask, suggestionsTask);

            // Reading Result does not block here, because WhenAll has already completed both
            // tasks.
            var detail = detailTask.Result;
            IsOfflineView = false;
            // The cache is only consulted when the failure was a network one. Other failures go
            // straight to the error dialog. IsOfflineView ends up true only when a cached copy was
            // actually found.
            if (detail is null && _apiService.LastFailureWasNetwork)
            {
                detail = GroupCache.Load(GroupId);
                IsOfflineView = detail is not null;
            }
            GroupDetail = detail;
            // GroupDetail is assigned before this check, so a failed load with no cached copy
            // leaves it null. The finally block still clears IsBusy and sets IsLoaded.
            if (detail is null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
            // Only fresh server data is written to the cache and triggers a flush of queued
            // offline changes. The flush is not awaited.
            if (!IsOfflineView) { GroupCache.Save(detail); _offline.FlushAsync(); }

            var me = MeId;
            GroupName = detail.Name;
            Description = detail.Description ?? string.Empty;
            HasDescription = !string.IsNullOrWhiteSpace(detail.Description);
            IsArchived = detail.IsArchived;
            // Roles are compared as literal strings: Owner or Admin may manage, and only Owner may
            // delete.
            CanManage = detail.CurrentUserRole is "Owner" or "Admin";
            CanDelete = detail.CurrentUserRole == "Owner";
            InviteCode = detail.InviteCode;
            ShowOneLinkHint = detail.AllowClaimFromLink
                              && detail.Members.Any(m => m.IsManaged);
            ApplyGroupImage(detail.ImageUrl);
            var roleText = RoleLabel(detail.CurrentUserRole);
            HeaderSubtitle = $"{Localization.Plural("n_members", detail.Members.Count)} · {detail.Currency} · {roleText}";
            ApplyGroupInfo(detail);
            ApplyPlan(detail);

            // Members without a balance entry read as 0 through GetValueOrDefault. A negative
            // balance means the user owes money.
            var balanceByUser = detail.Balances.ToDictionary(b => b.UserId, b => b.Balance);
            var mine = balanceByUser.GetValueOrDefault(me);
            MyBalanceText = Money(Math.Abs(mine));
            // Anything within half a cent of zero counts as square. For example, -0.004 gives
            // all_square and -0.01 gives to_pay_lower.
            MyBalanceCaption = mine < -0.005m ? T("to_pay_lower") :
                               mine > 0.005m  ? T("to_receive_lower") : T("all_square");
            // Not awaited. The conversion is appended to the caption later, if it still applies.
            _ = ShowBalanceInOwnCurrencyAsync(mine, detail.Currency, MyBalanceCaption);
            // Only positive balances are summed, which gives the total still owed to creditors.
            // For example, balances +30, +10 and -40 give 40.
            var outstanding = detail.Balances.Where(b => b.Balance > 0).Sum(b => b.Balance);
            OutstandingText = Money(outstanding);
            OutstandingCaption = outstanding > 0.005m ? T("outstanding_caption") : T("all_settled_short");
            MemberCountText = detail.Members.Count.ToString();
            MemberCaption = T("members_caption");

            // maxAbs is the largest absolute balance and scales every member's bar. With balances
            // 20 and -50 it is 50, so the bar for 20 is 0.4. With no balances it is 0, and every
            // ratio is set to 0 instead of dividing.
            var maxAbs = detail.Balances.Count == 0 ? 0m : detail.Balances.Max(b => Math.Abs(b.Balance));
            Members.Clear(); Balances.Clear();
            // Owners come first, because true sorts ahead of false in descending order. The rest
            // are ordered by display name.
            foreach (var member in detail.Members
                         .OrderByDescending(m => m.Role == "Owner").ThenBy(m => m.DisplayName))
            {
                var balance = balanceByUser.GetValueOrDefault(member.UserId);
                // Role text gives a non-active status precedence over the managed label and the
                // role. A member can only be removed by a manager of an unarchived group, and
                // never if the member is managed, an owner or the current user.
                var row = new MemberRow
                {
                    Source = member,
                    IsMe = member.UserId == me,
                    MeLabel = T("you"),
                    RoleText = member.Status != "active"
                               ? T("member_status_" + member.Status)
                               : member.IsManaged ? T("without_app") : RoleLabel(member.Role),
                    SubText = member.IsManaged ? ManagedSubText(member) : member.Email,
                    CanOpen = true,
                    CanRemove = CanManage && !IsArchived && !member.IsManaged
                                && member.Role != "Owner" && member.UserId != me,
                    Balance = balance,
                    BalanceText = Math.Abs(balance) < 0.005m
                                  ? Money(0m)
                                  : (balance > 0 ? "+" : "-") + Money(Math.Abs(balance)),
                    BalanceCaption = balance < -0.005m ? T("owes")
                                    : balance > 0.005m ? T("gets_back") : T("settled"),
                    BalanceColor = balance < -0.005m ? Brand.Danger
                                  : balance > 0.005m ? Brand.SuccessText : Brand.TextSecondary,
                    BarRatio = maxAbs == 0 ? 0d : (double)(Math.Abs(balance) / maxAbs),
                };
                // The photo arrives through the callback and is set on the row after the row has
                // already been added.
                MemberPhotos.Load(_authService, member.AvatarUrl, image => row.Photo = image);
                Members.Add(row);
            }
            // Balances holds the same row objects as Members, ordered from the largest credit down
            // to the largest debt.
            foreach (var row in Members.OrderByDescending(m => m.Balance)) Balances.Add(row);

            var suggestions = suggestionsTask.Result ?? [];
            // A suggestion where the current user pays is preferred. Otherwise one where they
            // receive is used, and if neither exists no next action is shown.
            _nextSuggestion = suggestions.FirstOrDefault(s => s.FromUserId == me)
                              ?? suggestions.FirstOrDefault(s => s.ToUserId == me);
            HasNextAction = _nextSuggestion != null && !IsArchived;
            if (_nextSuggestion != null)
            {
                NextActionIsPay = _nextSuggestion.FromUserId == me;
                NextActionText = NextActionIsPay
                    ? string.Format(T("pay_person_amount"), _nextSuggestion.ToUserName, Money(_nextSuggestion.Amount))
                    : string.Format(T("receive_person_amount"), _nextSuggestion.FromUserName, Money(_nextSuggestion.Amount));
                NextActionHint = NextActionIsPay ? T("pay_hint") : T("receive_hint");
            }

            Activities.Clear();
            // A null activity list is treated as empty.
            foreach (var a in detail.Activities ?? new())
            {
                var meta = new List<string>();
                // The date is left out of the meta line when the activity has none.
                if (a.Date is not null) meta.Add(Localization.FormatDate(a.Date.Value));
                meta.Add(Localization.Plural("n_participants", a.ParticipantIds.Count));
                meta.Add(string.Format(T("n_expenses"), a.ExpenseCount));
                Activities.Add(new ActivityRow { Source = a, MetaText = string.Join(" · ", meta), TotalText = Money(a.Total) });
            }
            HasActivities = Activities.Count > 0;

            _pendingAmountCount = detail.PendingAmountCount;
            HasPendingAmounts = _pendingAmountCount > 0;
            // The banner texts are formatted even when the count is zero. The Has* flags decide
            // whether they are visible.
            PendingAmountsText = string.Format(T("pending_banner"), _pendingAmountCount);
            HasDisputes = detail.OpenDisputesForMe > 0;
            DisputesText = string.Format(T("disputes_banner"), detail.OpenDisputesForMe);
            HasPaymentsToConfirm = detail.PaymentsToConfirm > 0 && !IsArchived;
            PaymentsToConfirmText = string.Format(T("payments_to_confirm_banner"), detail.PaymentsToConfirm);

            // Offline, the full list cannot be fetched. Online, the toggle is offered when the
            // server holds more expenses than the recent list, or while the full list is already
            // showing.
            CanShowAll = !IsOfflineView && (detail.ExpenseCount > detail.RecentExpenses.Count || ShowingAll);
            // If the full-list request fails, _expenseSource keeps its previous contents.
            if (ShowingAll && !IsOfflineView) await LoadAllExpensesAsync();
            else _expenseSource = detail.RecentExpenses;
            RebuildExpenseRows();
        }
        finally { IsBusy = false; IsLoaded = true; }
    }

    /// <summary>
    /// Builds the info line from the group kind (skipped for "general") and the date range, using
    /// "…" for an open end. For a budget of 500 and 460 spent: 40 left, progress 0.92, and
    /// CoralPressed because 0.92 is above 0.9. For 550 spent: budget_over with 50, progress clamped
    /// to 1, and Danger.
    /// </summary>
    private void ApplyGroupInfo(GroupDetailDto detail)
    {
        var parts = new List<string>();
        if (detail.Kind != "general") parts.Add(T("group_kind_" + detail.Kind));
        if (detail.StartDate is not null || detail.EndDate is not null)
        {
            var start = detail.StartDate is { } s ? Localization.FormatDate(s) : "…";
            var end = detail.EndDate is { } e ? Localization.FormatDate(e) : "…";
            parts.Add($"{start} – {end}");
        }
        GroupInfoText = string.Join(" · ", parts);
        HasGroupInfo = parts.Count > 0;
        // A null budget fails the pattern. The budget texts then keep their old values, and
        // HasBudget hides them.
        HasBudget = detail.Budget is > 0;
        if (detail.Budget is decimal budget && budget > 0)
        {
            var left = budget - detail.TotalSpent;
            BudgetText = $"{Money(detail.TotalSpent)} / {Money(budget)}";
            BudgetCaption = left >= 0 ? string.Format(T("budget_left"), Money(left))
                                      : string.Format(T("budget_over"), Money(-left));
            BudgetProgress = (double)Math.Clamp(detail.TotalSpent / budget, 0m, 1m);
            BudgetColor = left < 0 ? Brand.Danger : detail.TotalSpent / budget > 0.9m
                ? Brand.CoralPressed : Brand.DeepTeal;
        }
    }

    /// <summary>
    /// When Limits is null, HasPlan is false and the other plan properties keep their old values.
    /// The unlimited branch clears the warning and both unlock options.
    /// </summary>
    private void ApplyPlan(GroupDetailDto detail)
    {
        var limits = detail.Limits;
        HasPlan = limits is not null;
        if (limits is null) return;
        PlanUnlimited = limits.Unlimited;
        if (limits.Unlimited)
        {
            PlanText = limits.UnlockKind == "club"
                ? T("unlimited_club")
                : string.Format(T("unlimited_by"), limits.UnlockedByName);
            PlanWarning = string.Empty;
            HasPlanWarning = false;
            CanUnlockOnWeb = false;
            CanUnlockInApp = false;
            return;
        }
        PlanText = string.Format(T("free_limits_text"),
            limits.Members, limits.MaxMembers, limits.Expenses, limits.MaxExpenses);
        // The cap is at least 1 so the division never uses zero. For example, 45 of 50 expenses
        // gives a progress of 0.9.
        var cap = Math.Max(1, limits.MaxExpenses);
        PlanProgress = Math.Clamp((double)limits.Expenses / cap, 0d, 1d);
        // The group is at its cap when either the expense limit or the member limit has been
        // reached.
        var atCap = limits.Expenses >= limits.MaxExpenses || limits.Members >= limits.MaxMembers;
        PlanColor = atCap ? Brand.Danger
                  : limits.NearExpenseLimit ? Brand.CoralPressed : Brand.DeepTeal;
        // The expense limit is checked first, then the member limit, then the near-limit case.
        // With a maximum of 50 and 47 used, the near-limit text shows 3; Math.Max keeps that count
        // from going negative.
        PlanWarning = limits.Expenses >= limits.MaxExpenses
                ? PlanLimits.LimitText(Localization, "limit_expenses")
                : limits.Members >= limits.MaxMembers
                ? PlanLimits.LimitText(Localization, "limit_members")
                : limits.NearExpenseLimit
                ? string.Format(T("limit_expenses_near"), Math.Max(0, limits.MaxExpenses - limits.Expenses))
                : string.Empty;
        // Any non-empty warning gets the settle_always_free note appended.
        if (PlanWarning.Length > 0) PlanWarning = PlanWarning + " " + T("settle_always_free");
        HasPlanWarning = PlanWarning.Length > 0;
        CanUnlockOnWeb = PlanLimits.CanLinkToWebPurchase && !detail.IsArchived;
        CanUnlockInApp = PlanLimits.CanBuyInApp && !detail.IsArchived;
        // Not awaited. This runs only when an in-app purchase is offered.
        if (CanUnlockInApp) _purchases.SyncQuietlyAsync();
    }

    /// <summary>
    /// Opens the web plan page for this group.
    /// </summary>
    [RelayCommand]
    private Task UnlockOnWebAsync() => PlanLimits.OpenGroupPlanAsync(GroupId);

    [RelayCommand]
    private async Task UnlockInAppAsync()
    {
        if (GroupDetail is null) return;
        // CanManage is passed so the upgrade flow knows whether the user manages the group.
        await _purchases.ShowGroupUpgradeAsync(GroupId, GroupDetail.Name, CanManage);
    }

    [RelayCommand]
    private async Task OpenRecurringAsync()
    {
        if (GroupDetail is null) return;
        // NewCost presets a monthly repeat on AddExpenseViewModel and then opens a new expense.
        // Changed reloads the group. Any other outcome does nothing.
        var outcome = await _appDialogs.RecurringAsync(GroupDetail, MeId);
        if (outcome == RecurringOutcome.NewCost)
        {
            AddExpenseViewModel.NextRepeatPreset = "monthly";
            await _navigator.PushAddExpenseAsync(GroupId);
        }
        else if (outcome == RecurringOutcome.Changed)
        {
            await ReloadAfterChangeAsync();
        }
    }

    /// <summary>
    /// Each set query field becomes a parameter, and dates are written as yyyy-MM-dd. For example,
    /// a payer plus DisputedOnly produces "?payerId=…&amp;disputedOnly=true". With no fields set
    /// there is no query string at all.
    /// </summary>
    private async Task LoadAllExpensesAsync()
    {
        var q = _query;
        var parts = new List<string>();
        if (q.From is { } from) parts.Add($"from={from:yyyy-MM-dd}");
        if (q.To is { } to) parts.Add($"to={to:yyyy-MM-dd}");
        if (q.PayerId is { } payer) parts.Add($"payerId={payer}");
        if (q.ParticipantId is { } who) parts.Add($"participantId={who}");
        if (q.ActivityId is { } act) parts.Add($"activityId={act}");
        if (q.DisputedOnly) parts.Add("disputedOnly=true");
        if (q.PendingOnly) parts.Add("pendingOnly=true");
        var url = $"groups/{GroupId}/expenses" + (parts.Count > 0
            ? "?" + string.Join("&", parts) : string.Empty);
        var list = await _apiService.GetAsync<ExpenseListDto>(url);
        // On failure the error is shown, and both _expenseSource and TotalsText stay as they were.
        if (list is null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
        _expenseSource = list.Expenses;
        TotalsText = string.Format(T("expenses_totals"), list.Count,
            Money(list.Total), Money(list.MyPaid), Money(list.MyShare));
    }

    /// <summary>
    /// Queued offline expenses are listed first, in the order they are queued, followed by server
    /// expenses newest first. Filters are then rebuilt and applied, and the caption counts only
    /// rows whose IsPending is false. This needs GroupDetail, so it does nothing before a
    /// successful load.
    /// </summary>
    private void RebuildExpenseRows()
    {
        var detail = GroupDetail;
        if (detail is null) return;
        _allExpenses.Clear();
        foreach (var p in _offline.ForGroup(detail.Id))
        {
            var f = p.Request;
            // Falls back to the save time when the expense has no date of its own, and converts
            // the result to local time.
            var date = Localization.FormatDate((f.ExpenseDate ?? p.SavedAt).ToLocalTime());
            _allExpenses.Add(new ExpenseRow
            {
                Source = new ExpenseSummaryDto(p.ClientId, f.Description, f.Amount, p.Currency,
                    p.PaidByName, f.PaidByUserId ?? Guid.Empty, MeId, f.ExpenseDate ?? p.SavedAt,
                    IsAmountPending: f.AmountPending, EstimatedAmount: f.EstimatedAmount),
                GroupId = detail.Id,
                GroupName = detail.Name,
                AmountText = f.AmountPending ? T("amount_follows") : Money(f.Amount),
                DateText = date,
                Subtitle = string.Format(T("paid_by_person"), p.PaidByName) + " · " + date,
                StatusText = p.Error is null ? T("expense_pending_sync") : string.Format(T("expense_sync_failed"), p.Error),
                StatusColor = p.Error is null ? Brand.TextSecondary : Brand.Danger,
                PendingId = p.ClientId,
            });
        }
        foreach (var e in _expenseSource.OrderByDescending(e => e.ExpenseDate))
        {
            var date = Localization.FormatDate(e.ExpenseDate);
            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(e.Category)) meta.Add(e.Category!);
            if (!string.IsNullOrWhiteSpace(e.ActivityName)) meta.Add(e.ActivityName!);
            if (!e.IsEqualSplit) meta.Add(T("split_custom_short"));
            if (e.HasReceipt) meta.Add(T("receipt_attached_short"));
            // The estimate is shown only when the amount is pending and an estimate exists. The
            // original amount is shown only when both the currency and the amount are present.
            if (e.IsAmountPending && e.EstimatedAmount is { } est) meta.Add(string.Format(T("estimate_about"), Money(est)));
            if (e.OriginalCurrency is not null && e.OriginalAmount is { } original) meta.Add(Localization.FormatMoney(original, e.OriginalCurrency));
            _allExpenses.Add(new ExpenseRow
            {
                Source = e,
                GroupId = detail.Id,
                GroupName = detail.Name,
                AmountText = e.IsAmountPending ? T("amount_follows") : Money(e.Amount),
                DateText = date,
                CategoryText = e.Category ?? string.Empty,
                MetaText = string.Join(" · ", meta),
                StatusText = e.OpenDisputes > 0 ? T("expense_in_review") : e.IsAmountPending ? T("pending_not_counted") : string.Empty,
                StatusColor = e.OpenDisputes > 0 ? Brand.CoralPressed : Brand.TextSecondary,
                Subtitle = string.Format(T("paid_by_person"), e.PaidByUserName) + " · " + date,
            });
        }
        BuildFilters();
        ApplyFilter();
        var total = _allExpenses.Count(r => !r.IsPending);
        ExpensesCaption = total == 0 ? string.Empty
            : ShowingAll ? Localization.Plural("all_n_expenses", total)
            : Localization.Plural("latest_n_expenses", total);
        // A query only counts as active while the full list is showing.
        HasActiveQuery = ShowingAll && !_query.IsEmpty;
        QueryText = DescribeQuery();
    }

    /// <summary>
    /// Does nothing when the user has no currency of their own, when it matches the group currency,
    /// or when the balance is within half a cent of zero. Otherwise the absolute balance is
    /// multiplied by the rate and rounded to 2 places; for example, 100 at 1.08 gives 108.00.
    /// </summary>
    private async Task ShowBalanceInOwnCurrencyAsync(decimal mine, string groupCurrency, string caption)
    {
        var own = Localization.CurrentCurrency;
        if (string.IsNullOrEmpty(own) || own == groupCurrency || Math.Abs(mine) < 0.005m) return;
        var quote = await _apiService.GetAsync<ExchangeRateDto>($"exchange-rates/quote?from={groupCurrency}&to={own}");
        // The result is applied only if the caption and the balance are still the ones passed in,
        // so a reload finished in the meantime is not overwritten.
        if (quote is not null && MyBalanceCaption == caption && MyBalanceText == Money(Math.Abs(mine)))
            MyBalanceCaption = caption + " · ≈ " + Localization.FormatMoney(Math.Round(Math.Abs(mine) * quote.Rate, 2), own);
    }

    /// <summary>
    /// Builds a readable summary of the active query. An activity id that is not among the loaded
    /// activities is shown as "?".
    /// </summary>
    private string DescribeQuery()
    {
        if (_query.IsEmpty || GroupDetail is null) return string.Empty;
        var parts = new List<string>();
        if (_query.From is not null || _query.To is not null)
            parts.Add((_query.From is { } from ? Localization.FormatDate(from) : "…") + " – " +
                      (_query.To is { } to ? Localization.FormatDate(to) : "…"));
        if (_query.PayerId is { } payer) parts.Add(string.Format(T("filter_paid_by"), NameOf(payer)));
        if (_query.ParticipantId is { } who) parts.Add(string.Format(T("filter_with"), NameOf(who)));
        if (_query.ActivityId is { } activityId)
            parts.Add(Activities.FirstOrDefault(a => a.Source.Id == activityId)?.Name ?? "?");
        if (_query.DisputedOnly) parts.Add(T("expense_in_review"));
        if (_query.PendingOnly) parts.Add(T("amount_follows"));
        return string.Join(" · ", parts);
    }
}
