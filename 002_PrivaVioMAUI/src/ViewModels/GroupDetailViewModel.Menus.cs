/*
 * Builds two action menus and runs the action for the key string the user picks: the group
 * management menu, and the menu for a single activity row. Each branch in a switch matches one
 * key, so any new option key needs a matching case to have any effect. Actions that change group
 * data are followed by ReloadAfterChangeAsync so the page refreshes.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

public partial class GroupDetailViewModel : ViewModelBase
{
    [RelayCommand] async Task ManageAsync()
    {
        // Management entries are added first and the shared ones are inserted at the front
        // afterwards. For a non-manager on an active group the list goes [code], then [mail,
        // code], then [print, mail, code], then [print, mail, activity, code], and leave is added
        // last.
        var options = new List<DialogOption>();
        if (CanManage)
        {
            if (!IsArchived)
            {
                options.Add(new("edit", T("edit_group"), "\uE1F9", false, T("edit_group_hint")));
                options.Add(new("photo", T("group_photo"), "\uE0F9", false, T("group_photo_hint")));
                options.Add(new("categories", T("manage_categories"), "\uE360", false, T("manage_categories_short")));
                options.Add(new("code", T("invite_code"), "\uE4A8", false, T("invite_code_menu_hint")));
                options.Add(new("participant", T("participant_add_title"), "\uE19F", false, T("participant_add_menu_hint")));
                // Shown only if at least one archived participant can be managed; a null detail or
                // a null list makes the comparison false, so the entry is skipped.
                if (GroupDetail?.ArchivedParticipants?.Any(p => p.CanManage) == true) options.Add(new("archived_people", T("participant_archived_title"), "\uE2CD", false, T("participant_archived_hint")));
                options.Add(new("archive", T("archive_group"), "\uE045", false, T("archive_group_hint")));
            }
            else
            {
                options.Add(new("unarchive", T("unarchive_group"), "\uE2CD", false, T("unarchive_group_hint")));
            }
        }
        else { options.Add(new("code", T("invite_code"), "\uE4A8", false, T("invite_code_menu_hint"))); }
        options.Insert(0, new("mail", T("overview_mail_title"), "\uE113", false, T("overview_mail_short")));
        options.Insert(0, new("print", T("print_title"), "\uE0B6", false, T("print_menu_hint")));
        // Index 2 is always valid because the two inserts above leave at least two entries, so
        // activity sits right after print and mail.
        if (!IsArchived) options.Insert(2, new("activity", T("activity_new"), "\uE347", false, T("activity_menu_hint")));
        if (CanManage) { options.Add(new("guest_links", T("guest_links_title"), "\uE4A8", false, T("guest_links_hint"))); options.Add(new("season", T("season_new"), "\uE149", false, T("season_menu_hint"))); }
        options.Add(new("leave", T("leave_group"), "\uE3DA", true));
        if (CanDelete) options.Add(new("delete", T("delete_group"), "\uE18E", true, T("delete_group_hint")));
        // A result that matches no case, null included, falls through the switch and nothing
        // happens.
        var choice = await _dialogs.ChooseAsync(T("manage_group"), options, GroupName);
        switch (choice)
        {
            case "edit": await EditGroupAsync(); break;
            case "photo": await ManageGroupPhotoAsync(); break;
            case "mail": await MailOverviewAsync(); break;
            case "print": await PrintAsync(); break;
            case "activity": await AddActivityAsync(); break;
            // Guid.Parse throws if GroupId is not a valid GUID. The page reloads only when the
            // dialog returns true.
            case "guest_links": if (await _appDialogs.GuestLinksAsync(Guid.Parse(GroupId))) await ReloadAfterChangeAsync(); break;
            case "season": await NewSeasonAsync(); break;
            case "categories": if (await _appDialogs.ManageCategoriesAsync(Guid.Parse(GroupId))) await ReloadAfterChangeAsync(); break;
            case "code": await ShowInviteCodeAsync(); break;
            case "participant": await AddParticipantAsync(); break;
            case "archived_people": await ReactivateArchivedParticipantAsync(); break;
            case "archive": await ConfirmArchiveGroupAsync(); break;
            case "unarchive": await UnarchiveAsync(); break;
            case "leave": await LeaveGroupAsync(); break;
            case "delete": await ConfirmDeleteGroupAsync(); break;
        }
    }

    [RelayCommand] async Task ActivityAsync(ActivityRow? row)
    {
        // Does nothing for a missing row or before the group detail has loaded.
        if (row == null || GroupDetail == null) return;
        var a = row.Source;
        // Managers and the activity's creator both count as owner. This flag and the group's
        // active state are passed to the summary dialog, which returns the chosen action key.
        var owner = CanManage || a.CreatedByUserId == MeId;
        var choice = await _appDialogs.ActivitySummaryAsync(GroupDetail.Id, a.Id, owner, !IsArchived);
        switch (choice)
        {
            case "add": await _navigator.PushAddExpenseAsync(GroupId, activityId: a.Id); break;
            case "print": await _print.ShowAsync(GroupDetail, new("activity", null, a.Id)); break;
            case "edit":
                var edited = await _appDialogs.ActivityFormAsync(GroupDetail.Id, GroupDetail.Members, a);
                if (edited != null) await ReloadAfterChangeAsync();
                break;
            case "delete":
                if (await _dialogs.ConfirmAsync(T("activity_delete"), string.Format(T("activity_delete_body"), a.Name), T("activity_delete")))
                {
                    // Reloads only when the delete succeeds; otherwise the API service's last
                    // error is shown.
                    if (await _apiService.DeleteAsync($"groups/{GroupId}/activities/{a.Id}")) await ReloadAfterChangeAsync(); else await _dialogs.ErrorAsync(_apiService.LastError);
                }
                break;
            case "share":
                var person = await _dialogs.ChooseAsync(T("guest_link_share"),
                    Members.Where(m => m.IsActive).Select(m => new DialogOption(m.UserId.ToString(), m.Name, "\uE19F")), T("guest_link_pick_person"));
                // A null result means nothing was picked. Otherwise the member is found again by
                // comparing UserId strings, and the link is scoped to this activity.
                if (person != null) { var m = Members.First(x => x.UserId.ToString() == person); await _appDialogs.ShareGuestLinkAsync(GroupDetail.Id, m.UserId, m.Name, activityId: a.Id, scopeName: a.Name); }
                break;
        }
    }
}
