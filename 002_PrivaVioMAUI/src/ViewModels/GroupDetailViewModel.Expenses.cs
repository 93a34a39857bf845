/*
 * Backs the expense list and the group-level commands of the group detail screen. Loaded rows in
 * _allExpenses become category chips in Filters, and the rows matching _activeFilter are copied
 * into Expenses. BuildFilters can reset _activeFilter, so it has to run before ApplyFilter.
 * Expense and group commands open dialogs, call the API or offline queue, and after a successful
 * change go through ReloadAfterChangeAsync. The shared _query, ShowingAll and _pendingAmountCount
 * fields steer what LoadGroupDetailAsync fetches next.
 */
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

public partial class GroupDetailViewModel : ViewModelBase
{
    /// <summary>
    /// When the member is unsubscribed, that notice replaces the contact email. Example: managed by
    /// "Ann" with an address gives "managed by Ann · address", while an unsubscribed member gives
    /// "managed by Ann · unsubscribed".
    /// </summary>
    private string ManagedSubText(GroupMemberDto member)
    {
        var parent = member.ManagedByName is null ? T("without_app") : string.Format(T("managed_by_person"), member.ManagedByName);
        if (member.EmailOptedOut) return parent + " · " + T("participant_unsubscribed");
        return string.IsNullOrWhiteSpace(member.ContactEmail) ? parent : parent + " · " + member.ContactEmail;
    }

    /// <summary>
    /// Marks the shared change tracker before reloading this group; callers use it only after a
    /// mutation reported success.
    /// </summary>
    private Task ReloadAfterChangeAsync()
    {
        DataChangeTracker.MarkChanged();
        return LoadGroupDetailAsync();
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "owner" or any unknown role falls through to the
    /// member label.
    /// </summary>
    private string RoleLabel(string role) => role switch
    {
        "Owner" => T("role_owner"),
        "Admin" => T("role_admin"),
        _ => T("role_member"),
    };

    private void BuildFilters()
    {
        Filters.Clear();
        // Blank categories are dropped and case variants merge under the current culture, so
        // "Food" and "food" yield one chip, spelled as first seen.
        var categories = _allExpenses.Select(e => e.CategoryText).Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(c => c).ToList();
        var uncategorized = _allExpenses.Any(e => !e.HasCategory);
        var pending = _allExpenses.Count(e => e.Source.IsAmountPending);

        // Falls back to All when the active category no longer exists, or when the pending filter
        // has zero pending rows; the no-category key is kept as it is.
        if (!categories.Any(c => c == _activeFilter) && _activeFilter != FilterNone
            && !(_activeFilter == FilterPending && pending > 0))
            _activeFilter = FilterAll;

        Filters.Add(new FilterChip { Key = FilterAll, Label = T("filter_all"), IsSelected = _activeFilter == FilterAll });
        foreach (var cat in categories)
            Filters.Add(new FilterChip { Key = cat, Label = cat, IsSelected = _activeFilter == cat });
        // The no-category chip appears only alongside at least one named category.
        if (uncategorized && categories.Count > 0)
            Filters.Add(new FilterChip { Key = FilterNone, Label = T("category_none"), IsSelected = _activeFilter == FilterNone });
        // The label carries the count, e.g. three pending rows show "(3)" after the text.
        if (pending > 0)
            Filters.Add(new FilterChip { Key = FilterPending, Label = $"{T("amount_follows")} ({pending})", IsSelected = _activeFilter == FilterPending });

        // False when "All" would be the only chip.
        HasFilters = categories.Count > 0 || pending > 0;
    }

    private void ApplyFilter()
    {
        Expenses.Clear();
        // The category branch compares ignoring case, matching how the chips were merged.
        IEnumerable<ExpenseRow> showing = _activeFilter switch
        {
            FilterAll => _allExpenses,
            FilterNone => _allExpenses.Where(e => !e.HasCategory),
            FilterPending => _allExpenses.Where(e => e.Source.IsAmountPending),
            _ => _allExpenses.Where(e => string.Equals(e.CategoryText, _activeFilter, StringComparison.CurrentCultureIgnoreCase)),
        };
        foreach (var row in showing) Expenses.Add(row);
        // Uses all loaded rows, so a filter with no matches does not make the group look empty.
        HasExpenses = _allExpenses.Count > 0;
    }

    [RelayCommand]
    private void SelectFilter(FilterChip chip)
    {
        _activeFilter = chip.Key;
        // Selection is updated on the existing chips rather than rebuilding them.
        foreach (var f in Filters) f.IsSelected = f.Key == chip.Key;
        ApplyFilter();
    }

    [RelayCommand]
    private async Task AddExpenseAsync()
    {
        if (IsArchived) { await ArchivedNoticeAsync(); return; }
        await _navigator.PushAddExpenseAsync(GroupId);
    }

    [RelayCommand]
    private async Task OpenExpenseAsync(ExpenseRow? row)
    {
        if (row is null) return;
        var expense = row.Source;

        // Offline-queued rows are handled before the archive check, so they can still be retried
        // or discarded in an archived group.
        if (row.PendingId is { } pendingId)
        {
            await OpenPendingAsync(row, pendingId);
            return;
        }

        if (IsArchived) { await ArchivedNoticeAsync(); return; }

        var summary = $"{row.AmountText} · {string.Format(T("paid_by_person"), expense.PaidByUserName)} · {row.DateText}";

        var options = new List<DialogOption>();
        // Later Insert(0) calls stack on top; with everything enabled the order is receipt, ask,
        // fill-in, disputes, edit, delete, guest, then report last.
        if (CanModifyExpense(expense))
        {
            options.Add(new DialogOption("edit", T("edit_expense"), "\uE1F9", Description: T("edit_expense_hint")));
            options.Add(new DialogOption("delete", T("delete_expense"), "\uE18E", IsDestructive: true, Description: T("delete_expense_hint")));
            options.Add(new DialogOption("guest", T("guest_link_share"), "\uE4A8", Description: T("guest_link_expense_hint")));
        }
        else
            summary += "\n\n" + T("expense_edit_forbidden");
        // Dispute review is offered even to users who cannot edit.
        if (expense.OpenDisputes > 0)
            options.Insert(0, new DialogOption("disputes", T("disputes_title"), "\uE193", Description: T("expense_in_review")));
        if (expense.IsAmountPending)
        {
            summary += "\n\n" + T("pending_edit_banner");
            if (CanModifyExpense(expense))
                options.Insert(0, new DialogOption("edit", T("amount_fill_in"), "\uE296", Description: T("amount_later_hint")));
            // Asking for the amount is offered only when someone else paid.
            if (expense.PaidByUserId != MeId && !IsArchived)
                options.Insert(0, new DialogOption("ask", T("ask_amount"), "\uE05D"));
        }
        if (expense.HasReceipt)
            options.Insert(0, new DialogOption("receipt", T("receipt_view"), "\uE3D7"));
        // Reporting a problem is available to everyone, regardless of edit rights.
        options.Add(new DialogOption("report", T("dispute_title"), "\uE07B", Description: T("dispute_menu_hint")));

        var choice = await _dialogs.ChooseAsync(expense.Description, options, summary);
        // A cancelled dialog returns a choice that matches no case, so nothing happens.
        switch (choice)
        {
            case "edit":
                await _navigator.PushAddExpenseAsync(GroupId, expense.Id.ToString());
                break;
            case "delete":
                await DeleteExpenseAsync(row);
                break;
            case "report":
                if (await _appDialogs.ReportProblemAsync(expense, row.AmountText))
                    await ReloadAfterChangeAsync();
                break;
            case "disputes":
                // Falls back to "EUR" when the group detail is not loaded.
                if (await _appDialogs.DisputesAsync(Guid.Parse(GroupId), GroupDetail?.Currency ?? "EUR"))
                    await ReloadAfterChangeAsync();
                break;
            case "guest":
                await ShareExpenseGuestLinkAsync(expense);
                break;
            case "ask":
                await AskAmountAsync(expense);
                break;
            case "receipt":
                await ViewReceiptAsync(row);
                break;
        }
    }

    private async Task AskAmountAsync(ExpenseSummaryDto expense)
    {
        // Posts an empty body; a non-null response counts as sent.
        var sent = await _apiService.PostAsync<object?, object>($"expenses/{expense.Id}/ask-amount", new { });
        if (sent is not null)
            await _dialogs.AlertAsync(T("ask_amount"), string.Format(T("ask_amount_sent"), expense.PaidByUserName), DialogKind.Success);
        else
        {
            // An error code such as "X" is looked up as "err_X"; when T returns the key unchanged,
            // there is no translation and the raw LastError is shown instead.
            var key = _apiService.LastErrorCode is null ? null : "err_" + _apiService.LastErrorCode;
            await _dialogs.ErrorAsync(key is not null && T(key) != key ? T(key) : _apiService.LastError);
        }
    }

    [RelayCommand]
    private async Task ViewReceiptAsync(ExpenseRow? row)
    {
        // Pending rows and rows without a receipt cannot open the viewer.
        if (row is null || !row.Source.HasReceipt || row.IsPending) return;

        // The viewer pages only through currently visible rows with receipts; an index of -1 is
        // clamped to the first one.
        var withReceipt = Expenses.Where(e => e.Source.HasReceipt && !e.IsPending).ToList();
        var index = Math.Max(0, withReceipt.IndexOf(row));
        var chosen = await ReceiptViewerPage.ShowAsync(_apiService, Localization, withReceipt, index);
        // Picking a row inside the viewer reopens its action dialog.
        if (chosen is not null) await OpenExpenseAsync(chosen);
    }

    [RelayCommand]
    private async Task ShowPendingAmountsAsync()
    {
        // Resets the query with its last flag set and the category filter to All, so pending rows
        // are not hidden by a chip.
        _query = new ExpenseQuery(null, null, null, null, null, false, true);
        _activeFilter = FilterAll;
        ShowingAll = true;
        await LoadGroupDetailAsync();
    }

    private async Task DeleteExpenseAsync(ExpenseRow row)
    {
        var expense = row.Source;
        // The full expense is fetched only to count participants; if it fails, "–" is shown and
        // deletion can still proceed.
        var full = await _apiService.GetAsync<ExpenseDto>($"expenses/{expense.Id}");
        int? participants = full?.Participants.Count;
        var details = DetailsView.Create(
            (T("description"), expense.Description),
            (T("amount"), row.AmountText),
            (T("paid_by"), expense.PaidByUserName),
            (T("participants"), participants?.ToString() ?? "–"),
            (T("date"), row.DateText));

        var ok = await _dialogs.ConfirmAsync(T("delete_expense_title"), T("delete_expense_body"), T("delete_expense"), null, true, details);
        if (!ok) return;

        // Deletion runs only after explicit confirmation; on failure the list is not reloaded.
        var deleted = await _apiService.DeleteAsync($"expenses/{expense.Id}");
        if (deleted) await ReloadAfterChangeAsync();
        else await _dialogs.ErrorAsync(_apiService.LastError);
    }

    /// <summary>
    /// Managers may always modify. Without a known user id nobody else may. The creator or payer
    /// may. Otherwise the payer must be a managed member whose Source allows managing.
    /// </summary>
    private bool CanModifyExpense(ExpenseSummaryDto expense)
    {
        if (CanManage) return true;
        var me = MeId;
        if (me == Guid.Empty) return false;
        if (expense.CreatedByUserId == me || expense.PaidByUserId == me) return true;
        return Members.FirstOrDefault(m => m.UserId == expense.PaidByUserId)?.Source is { IsManaged: true } payer && payer.CanManage;
    }

    private async Task OpenPendingAsync(ExpenseRow row, Guid pendingId)
    {
        // If the queued item is not found, the retry option shows the generic sync text instead of
        // an error.
        var pending = _offline.ForGroup(Guid.Parse(GroupId)).FirstOrDefault(p => p.ClientId == pendingId);
        var failed = pending?.Error;
        var choice = await _dialogs.ChooseAsync(row.Description,
            new[]
            {
                new DialogOption("retry", T("offline_retry"), "\uE149", Description: failed ?? T("expense_pending_sync")),
                new DialogOption("discard", T("offline_discard"), "\uE18E", IsDestructive: true, Description: T("offline_discard_hint")),
            },
            row.AmountText + " · " + row.DateText);

        // Discarding needs a second confirmation and does not reload afterwards.
        if (choice == "retry")
        {
            await _offline.RetryAsync(pendingId);
            await ReloadAfterChangeAsync();
        }
        else if (choice == "discard"
                 && await _dialogs.ConfirmAsync(T("offline_discard"), T("offline_discard_body"),
                     T("offline_discard"), null, true))
            await _offline.RemoveAsync(pendingId);
    }

    private async Task ShareExpenseGuestLinkAsync(ExpenseSummaryDto expense)
    {
        var full = await _apiService.GetAsync<ExpenseDto>($"expenses/{expense.Id}");
        if (full is null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }

        // Excludes the current user; with no one else on the expense, the method returns silently.
        var others = full.Participants.Where(p => p.UserId != MeId).ToList();
        if (others.Count == 0) return;

        var choice = await _dialogs.ChooseAsync(T("guest_link_share"),
            others.Select(p => new DialogOption(p.UserId.ToString(), p.DisplayName, "\uE19F",
                Description: string.Format(T("guest_link_share_for"), Money(p.Share)))),
            T("guest_link_pick_person"));
        if (choice is null) return;

        // The choice is one of the ids just offered, so First finds a match.
        var person = others.First(p => p.UserId.ToString() == choice);
        await _appDialogs.ShareGuestLinkAsync(Guid.Parse(GroupId), person.UserId, person.DisplayName,
            expense.Id, null, expense.Description);
    }

    [RelayCommand]
    private async Task ToggleAllExpensesAsync()
    {
        // Turning "all" off resets the query; turning it on keeps the current query.
        ShowingAll = !ShowingAll;
        if (!ShowingAll) _query = new ExpenseQuery(null, null, null, null, null, false, false);
        await LoadGroupDetailAsync();
    }

    [RelayCommand]
    private async Task ClearExpenseFiltersAsync()
    {
        // Clears the query but leaves ShowingAll unchanged.
        _query = new ExpenseQuery(null, null, null, null, null, false, false);
        await LoadGroupDetailAsync();
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        if (GroupDetail is not null) await _print.ShowAsync(GroupDetail);
    }

    [RelayCommand]
    private async Task AddActivityAsync()
    {
        if (GroupDetail is null) return;
        if (IsArchived) { await ArchivedNoticeAsync(); return; }
        var created = await _appDialogs.ActivityFormAsync(GroupDetail.Id, GroupDetail.Members);
        if (created is null) return;
        await ReloadAfterChangeAsync();
        // After the reload, offers to add an expense linked to the new activity.
        if (await _dialogs.ConfirmAsync(created.Name, T("activity_created_body"), T("add_expense"), T("later"), false))
            await _navigator.PushAddExpenseAsync(GroupId, null, created.Id);
    }

    [RelayCommand]
    private async Task OpenDisputesAsync()
    {
        // Short-circuits so no dialog opens while the group detail is missing.
        var changed = GroupDetail is not null && await _appDialogs.DisputesAsync(GroupDetail.Id, GroupDetail.Currency);
        if (changed) await ReloadAfterChangeAsync();
    }

    [RelayCommand]
    private async Task SettleUpAsync()
    {
        if (IsArchived) { await ArchivedNoticeAsync(); return; }
        // Pending amounts must be acknowledged before settling; the "first" choice switches the
        // list instead.
        if (!await ConfirmPendingAmountsAsync()) return;
        await _navigator.PushSettlementsAsync(GroupId);
    }

    [RelayCommand]
    private async Task NextActionAsync()
    {
        // Copied locally before any await so the same suggestion is used throughout.
        var suggestion = _nextSuggestion;
        if (suggestion is null || IsArchived || GroupDetail is null) return;
        if (!await ConfirmPendingAmountsAsync()) return;

        // Photos are looked up by user id and are null for members not in the list.
        var recorded = await _appDialogs.RecordPaymentAsync(
            GroupDetail.Id, GroupDetail.Name, GroupDetail.Currency, suggestion, MeId,
            Members.FirstOrDefault(m => m.UserId == suggestion.FromUserId)?.Photo,
            Members.FirstOrDefault(m => m.UserId == suggestion.ToUserId)?.Photo);
        if (!recorded) return;
        await ReloadAfterChangeAsync();
        await _dialogs.AlertAsync(T("payment_recorded_title"), T("payment_recorded_body"), DialogKind.Success);
    }

    /// <summary>
    /// Returns true with nothing pending. "first" shows the pending rows and returns false, and a
    /// cancel also returns false.
    /// </summary>
    private async Task<bool> ConfirmPendingAmountsAsync()
    {
        if (_pendingAmountCount <= 0) return true;
        var choice = await _dialogs.ChooseAsync(T("pending_settle_title"),
            [
                new DialogOption("settle", T("pending_settle_anyway"), "\uE5BD"),
                new DialogOption("first", T("pending_settle_first"), "\uE296"),
            ],
            string.Format(T("pending_settle_body"), _pendingAmountCount));
        if (choice == "first") await ShowPendingAmountsAsync();
        return choice == "settle";
    }

    [RelayCommand]
    private async Task MailOverviewAsync()
    {
        if (GroupDetail is null) return;
        // Managed members use their contact email plus a note explaining why mail may not arrive,
        // with unsubscribed taking precedence over a missing address; others use their account
        // email.
        var recipients = Members.Select(m => m.IsManaged
            ? new OverviewRecipient(m.UserId, m.Name, m.Source.ContactEmail ?? string.Empty, m.Photo, false, true,
                m.Source.EmailOptedOut ? T("participant_unsubscribed")
                : string.IsNullOrWhiteSpace(m.Source.ContactEmail) ? T("participant_no_email") : null)
            : new OverviewRecipient(m.UserId, m.Name, m.Email, m.Photo, m.IsMe)).ToList();

        // The feedback hook runs only when the mail dialog reports success.
        if (await _overviewMail.ShowAsync(GroupDetail.Id, GroupDetail.Name, recipients))
            await _feedback.OnHappyMomentAsync();
    }

    [RelayCommand]
    private async Task InviteMemberAsync()
    {
        if (!CanInvite || GroupDetail is null) return;
        var invited = await _appDialogs.InviteMemberAsync(GroupDetail.Id, GroupDetail.Name, GroupDetail.InviteCode);
        if (invited) await ReloadAfterChangeAsync();
    }

    [RelayCommand]
    private async Task AddParticipantAsync()
    {
        if (!CanInvite || GroupDetail is null) return;
        var result = await _appDialogs.AddParticipantAsync(GroupDetail.Id, GroupDetail.Name);
        if (result is null) return;

        // The add-participant dialog can redirect to an email invite prefilled with the given
        // address.
        if (result.InviteEmailInstead is not null)
        {
            var invited = await _appDialogs.InviteMemberAsync(GroupDetail.Id, GroupDetail.Name, GroupDetail.InviteCode, result.InviteEmailInstead);
            if (invited) await ReloadAfterChangeAsync();
            return;
        }

        // Reloads even when no participant is reported, and shows the confirmation only when one
        // was added.
        await ReloadAfterChangeAsync();
        if (result.Added is not null)
            await _dialogs.AlertAsync(T("participant_added_title"), string.Format(T("participant_added_body"), result.Added.DisplayName), DialogKind.Success);
    }
}
