/*
 * Archives or deletes the current group after the user confirms, warning first when any member
 * balance is still open. Archiving posts to the group's archive endpoint and reloads this view,
 * while deletion calls the delete endpoint and returns to the groups section; either failure shows
 * the API service's last error.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;
using PrivaVio.MAUI.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace PrivaVio.MAUI.ViewModels;

public partial class GroupDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Optional expense filter criteria, where a null or false member means that criterion is not
    /// applied.
    /// </summary>
    private sealed record ExpenseQuery(
        DateTime? From = null,
        DateTime? To = null,
        Guid? PayerId = null,
        Guid? ParticipantId = null,
        Guid? ActivityId = null,
        bool DisputedOnly = false,
        bool PendingOnly = false)
    {
        /// <summary>
        /// True only when no date, person or activity filter is set and neither flag is on.
        /// </summary>
        public bool IsEmpty => From == null && To == null && PayerId == null
            && ParticipantId == null && ActivityId == null && !DisputedOnly && !PendingOnly;
    }

    public async Task ConfirmArchiveGroupAsync()
    {
        // A balance counts as open when its absolute value is at least 0.01, so -0.01 is open but
        // 0.009 is not; a null GroupDetail counts as no open balances.
        bool hasOpenBalances = GroupDetail?.Balances.Any(b => Math.Abs(b.Balance) >= 0.01m) ?? false;
        if (hasOpenBalances)
        {
            var choice = await SettleFirstAsync(
                T("archive_group"), T("confirm_archive_group") + "\n\n" + T("archive_open_balances"),
                T("archive_anyway"));
            // Any answer other than "proceed" cancels the archive, including a settle-first
            // choice.
            if (choice != "proceed") return;
        }
        else
        {
            bool confirmed = await _dialogs.ConfirmAsync(T("archive_group"),
                T("confirm_archive_group"), T("archive_group"), null, false, null, DialogKind.Warning);
            if (!confirmed) return;
        }

        var result = await _apiService.PostAsync<object, object>(
            $"groups/{GroupId}/archive", new { });
        // A null result is treated as failure.
        if (result != null) await ReloadAfterChangeAsync();
        else await _dialogs.ErrorAsync(_apiService.LastError);
    }

    [RelayCommand]
    public async Task ConfirmDeleteGroupAsync()
    {
        // Here the cutoff is 0.005, so a balance of 0.005 already counts as open.
        bool hasOpenBalances = GroupDetail?.Balances.Any(b => Math.Abs(b.Balance) >= 0.005m) ?? false;
        string message = T("confirm_delete_group");
        // Open balances only add a warning to the text; deletion can still be confirmed.
        if (hasOpenBalances) message += "\n\n" + T("delete_group_open_balances");

        bool confirmed = await _dialogs.ConfirmAsync(
            string.Format(T("delete_group_title"), GroupName), message, T("delete_group"),
            destructive: true);
        if (!confirmed) return;

        bool ok = await _apiService.DeleteAsync($"groups/{GroupId}");
        // After a successful delete it leaves for the groups section instead of reloading this
        // group.
        if (ok) await _navigator.ShowSectionAsync(AppSection.Groups);
        else await _dialogs.ErrorAsync(_apiService.LastError);
    }
}
