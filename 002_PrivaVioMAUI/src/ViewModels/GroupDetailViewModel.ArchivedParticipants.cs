/*
 * Shows the group's archived participants that the user can manage in a choice dialog and asks the
 * server to reactivate the one picked. On success the group is reloaded; otherwise the API's last
 * error is shown.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace PrivaVio.MAUI.ViewModels;

public partial class GroupDetailViewModel : ViewModelBase
{
    private async Task ReactivateArchivedParticipantAsync()
    {
        // A null GroupDetail or a null archived list becomes an empty list, so the method then
        // ends without showing a dialog.
        List<GroupMemberDto> archived = GroupDetail?.ArchivedParticipants?
            .Where(p => p.CanManage)
            .ToList() ?? new List<GroupMemberDto>();

        if (archived.Count == 0) return;

        // Each option's key is the participant's user id as text, and the chosen key is put
        // straight into the reactivate path.
        string? chosen = await _dialogs.ChooseAsync(
            T("participant_archived_title"),
            archived.Select(p => new DialogOption(
                Key: p.UserId.ToString(),
                Label: p.DisplayName,
                Icon: "\uE2CD",
                IsDestructive: false,
                Description: T("participant_reactivate"))),
            T("participant_archived_hint"));

        if (chosen is null) return;

        GroupMemberDto? member = await _apiService.PostAsync<object, GroupMemberDto>(
            $"groups/{GroupId}/participants/{chosen}/reactivate",
            new object());

        // A null member means the post failed, so LastError is shown and nothing is reloaded.
        if (member is not null)
            await ReloadAfterChangeAsync();
        else
            await _dialogs.ErrorAsync(_apiService.LastError);
    }
}
