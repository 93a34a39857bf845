/*
 * Lets the user narrow the group's expense list through a two-step dialog, and lets them leave the
 * group. ShowFiltersAsync asks for a filter section and then a value, replaces the immutable
 * _query with a modified copy, sets ShowingAll and reloads through LoadGroupDetailAsync.
 * LeaveGroupAsync looks at the user's own balance, asks them to settle or confirm, then posts the
 * leave request. On success it marks data changed and goes to the groups section; otherwise it
 * shows the API's last error.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

public partial class GroupDetailViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task ShowFiltersAsync()
    {
        if (GroupDetail == null) return;
        // QueryText goes to the dialog's last argument only when it is non-empty, and null is
        // passed otherwise.
        var section = await _dialogs.ChooseAsync(
            T("filter_expenses"),
            new[]{
                new DialogOption("period", T("filter_period"), "\uE067", false, T("filter_period_hint")),
                new DialogOption("payer", T("paid_by"), "\uE204"),
                new DialogOption("participant", T("print_with"), "\uE1A4"),
                new DialogOption("activity", T("activity"), "\uE347"),
                new DialogOption("disputed", T("expense_in_review"), "\uE193"),
                new DialogOption("clear", T("filter_clear"), "\uE1B2")
            }, string.IsNullOrEmpty(QueryText) ? null : QueryText);
        // The payer and participant pickers both use this list, sorted by display name.
        var people = GroupDetail.Members.OrderBy(m => m.DisplayName).ToList();
        switch (section)
        {
            case "period":
                var today = DateTime.Today;
                var first = new DateTime(today.Year, today.Month, 1);
                var period = await _dialogs.ChooseAsync(T("filter_period"), new[]{
                        new DialogOption("all", T("overview_period_all")),
                        new DialogOption("this", T("period_this_month")),
                        new DialogOption("last", T("overview_period_last_month")),
                        new DialogOption("three", T("period_last_3_months")),
                        new DialogOption("year", T("period_this_year"))
                    });
                // If today is 15 March, "this" covers 1–31 March. "last" runs from 1 February to
                // the day before 1 March, so leap years need no special case. "three" covers 16
                // December to 15 March. A dismissed dialog leaves _query unchanged, but the list
                // still reloads.
                _query = period switch
                {
                    "all" => _query with { From = null, To = null },
                    "this" => _query with { From = first, To = first.AddMonths(1).AddDays(-1) },
                    "last" => _query with { From = first.AddMonths(-1), To = first.AddDays(-1) },
                    "three" => _query with { From = today.AddMonths(-3).AddDays(1), To = today },
                    "year" => _query with { From = new DateTime(today.Year, 1, 1), To = new DateTime(today.Year, 12, 31) },
                    _ => _query
                };
                break;
            case "payer":
                var payerId = await _dialogs.ChooseAsync(T("paid_by"), people.Select(m => new DialogOption(m.UserId.ToString(), m.DisplayName, "\uE19F")));
                // The option ids come from UserId.ToString(), so Guid.Parse can read them back; a
                // null result means the dialog was dismissed.
                if (payerId != null) _query = _query with { PayerId = Guid.Parse(payerId) };
                break;
            case "participant":
                var participantId = await _dialogs.ChooseAsync(T("print_with"), people.Select(m => new DialogOption(m.UserId.ToString(), m.DisplayName, "\uE19F")));
                if (participantId != null) _query = _query with { ParticipantId = Guid.Parse(participantId) };
                break;
            case "activity":
                // With no activities, this returns without showing a dialog or reloading.
                if (Activities.Count == 0) return;
                var activityId = await _dialogs.ChooseAsync(T("activity"), Activities.Select(a => new DialogOption(a.Source.Id.ToString(), a.Name, "\uE347", false, a.MetaText)));
                if (activityId != null) _query = _query with { ActivityId = Guid.Parse(activityId) };
                break;
            case "disputed":
                // Each case changes only its own field, so filters add up until "clear" resets
                // them.
                _query = _query with { DisputedOnly = true };
                break;
            case "clear":
                _query = new ExpenseQuery(null, null, null, null, null, false, false);
                break;
            default:
                // Dismissing the section dialog ends here without a reload.
                return;
        }
        ShowingAll = true;
        await LoadGroupDetailAsync();
    }

    private async Task LeaveGroupAsync()
    {
        // A missing group detail or a missing balance row for the user counts as zero, which leads
        // to the plain confirmation.
        var balance = GroupDetail?.Balances.FirstOrDefault(b => b.UserId == MeId)?.Balance ?? 0;
        // Amounts under one cent in either direction count as settled. The message shows the
        // absolute amount, so -12.50 appears as 12.50.
        if (Math.Abs(balance) >= 0.01m)
        {
            var action = await SettleFirstAsync(T("leave_group"), string.Format(T("leave_with_balance"), Money(Math.Abs(balance))), T("leave_anyway"));
            if (action != "proceed") return;
        }
        else
        {
            var ok = await _dialogs.ConfirmAsync(T("leave_group"), T("confirm_leave_group"), T("leave_group"), null, true, null, DialogKind.Warning);
            if (!ok) return;
        }
        // A null response counts as failure.
        if (await _apiService.PostAsync<object, object>($"groups/{GroupId}/leave", new { }) != null)
        {
            DataChangeTracker.MarkChanged();
            await _navigator.ShowSectionAsync(AppSection.Groups);
        }
        else
        {
            await _dialogs.ErrorAsync(_apiService.LastError);
        }
    }
}
