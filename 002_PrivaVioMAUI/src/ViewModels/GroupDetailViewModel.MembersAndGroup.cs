/*
 * Drives member and group administration from the group detail screen: per-member action menus,
 * invite code showing, sharing, copying and regeneration, member removal, group editing, group
 * photo changes and unarchiving. A tapped member row goes to one of two menus: managed
 * participants get a fixed list in OpenMemberAsync, while account members get a list built from
 * CanManage, the owner role, IsMe and IsArchived. Most actions hand off to a dialog helper or the
 * API service and call ReloadAfterChangeAsync on success, or show _apiService.LastError on
 * failure. ApplyGroupImage loads the group picture on a background task and uses a request counter
 * so only the newest load is shown.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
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
    private async Task OpenMemberAsync(MemberRow row)
    {
        if (row == null || GroupDetail == null) return;
        // Rows that are not managed participants are account members, whose menu is built
        // separately.
        if (!row.IsManaged)
        {
            await OpenAccountMemberAsync(row);
            return;
        }
        var p = row.Source;
        // A participant the current user cannot manage only gets an info alert naming who manages
        // them, with the owner role text used when ManagedByName is null.
        if (!p.CanManage)
        {
            await _dialogs.AlertAsync(p.DisplayName, string.Format(T("participant_info_body"), p.DisplayName, p.ManagedByName ?? T("role_owner")));
            return;
        }
        // The archived check comes after the read-only info alert, so that alert still appears in
        // archived groups while every management action is blocked.
        if (IsArchived) { await ArchivedNoticeAsync(); return; }
        // The order of this list matters: the weight option below is inserted by index.
        var options = new List<DialogOption>
        {
            new("edit", T("participant_edit_title"), "\uE1F9", false, T("participant_edit_hint")),
            new("iban", T("payment_details"), "\uE056", false, p.HasIban ? T("participant_iban_set") : T("participant_iban_hint_short")),
            p.ClaimPending
                ? new DialogOption("revoke", T("participant_claim_revoke"), "\uE4A8", false, T("participant_claim_pending"))
                : new DialogOption("claim", T("participant_claim_menu"), "\uE1A2", false, T("participant_claim_menu_hint")),
            new("status", T("member_status"), "\uE067", false, T($"member_status_{p.Status}")),
            new("guest", T("guest_link_share"), "\uE4A8", false, T("guest_link_person_hint")),
            new("print", T("print_personal"), "\uE0B6", false, T("print_personal_hint")),
            new("archive", T("participant_archive"), "\uE045", false, T("participant_archive_hint")),
            new("erase", T("participant_erase"), "\uE10F", false, T("participant_erase_hint")),
            new("delete", T("participant_delete"), "\uE18E", true, T("participant_delete_hint"))
        };
        // Index 4 follows edit (0), iban (1), claim or revoke (2) and status (3), so for managers
        // the weight option lands directly after status and before guest.
        if (CanManage) options.Insert(4, new DialogOption("weight", T("split_weight"), "\uE212", false, string.Format(T("split_weight_hint"), _appDialogs.SplitWeightText(p.SplitWeight))));
        var choice = await _dialogs.ChooseAsync(p.DisplayName, options, ManagedSubText(p));
        // The participant path is built once and reused by the revoke, archive, erase and delete
        // branches.
        var path = $"groups/{GroupId}/participants/{p.UserId}";
        // A choice that matches no case, such as a dismissed menu, does nothing.
        switch (choice)
        {
            case "edit":
                if (await _appDialogs.EditParticipantAsync(GroupDetail.Id, p, GroupDetail.Members, CanManage))
                    await ReloadAfterChangeAsync();
                break;
            case "status":
                if (await _appDialogs.MemberStatusAsync(GroupDetail.Id, p))
                    await ReloadAfterChangeAsync();
                break;
            case "weight":
                if (await _appDialogs.MemberSplitWeightAsync(GroupDetail.Id, p))
                    await ReloadAfterChangeAsync();
                break;
            case "guest":
                await _appDialogs.ShareGuestLinkAsync(GroupDetail.Id, p.UserId, p.DisplayName);
                break;
            case "print":
                await _print.ShowAsync(GroupDetail, new PrintPreset("personal", p.UserId));
                break;
            case "iban":
                {
                    // Payee details are fetched fresh so the payment dialog can be prefilled with
                    // the participant's own bank details.
                    var payee = await _apiService.GetAsync<PayeeDetailsDto>($"settlements/group/{GroupId}/payee/{p.UserId}");
                    // When PaidViaName is set, the payee details belong to someone else, so no
                    // IBAN or holder is passed on; a null payee also gives nulls.
                    string? ownIban = payee?.PaidViaName == null ? payee?.Iban : null;
                    string? ownHolder = payee?.PaidViaName == null ? payee?.IbanHolderName : null;
                    if (await _appDialogs.ParticipantPaymentDetailsAsync(GroupDetail.Id, p, ownIban, ownHolder))
                        await ReloadAfterChangeAsync();
                    break;
                }
            case "claim":
                if (await _appDialogs.ParticipantClaimInviteAsync(GroupDetail.Id, p, GroupDetail.Name))
                    await ReloadAfterChangeAsync();
                break;
            case "revoke":
                if (await _dialogs.ConfirmAsync(T("participant_claim_revoke"), string.Format(T("participant_claim_revoke_body"), p.DisplayName), T("participant_claim_revoke")))
                {
                    if (await _apiService.DeleteAsync(path + "/claim-invite"))
                        await ReloadAfterChangeAsync();
                    else
                        await _dialogs.ErrorAsync(_apiService.LastError);
                }
                break;
            case "archive":
                string message = string.Format(T("participant_archive_body"), p.DisplayName);
                // Any balance of at least 0.01 in either direction counts as open. For example,
                // -0.004 goes to the plain confirm, while -0.01 offers settling first.
                if (Math.Abs(row.Balance) >= 0.01m)
                {
                    var settle = await SettleFirstAsync(T("participant_archive"), $"{message}\n\n{string.Format(T("member_has_balance"), p.DisplayName, row.BalanceText)}", T("archive_anyway"));
                    // Only "proceed" archives. "settle" has already opened the settlements screen,
                    // and cancel or a dismissal stops here.
                    if (settle != "proceed") break;
                }
                else if (!await _dialogs.ConfirmAsync(T("participant_archive"), message, T("participant_archive"), null, false, null, DialogKind.Warning)) break;
                // A non-null response from the archive POST is taken as success.
                if (await _apiService.PostAsync<object, object>(path + "/archive", new { }) != null)
                    await ReloadAfterChangeAsync();
                else
                    await _dialogs.ErrorAsync(_apiService.LastError);
                break;
            case "erase":
                var erase = await _dialogs.ShowAsync(new DialogPage(T("participant_erase"), string.Format(T("participant_erase_body"), p.DisplayName), DialogKind.Warning, null,
                    new[]
                    {
                        new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                        new DialogButton("anon", T("participant_erase_with_name"), DialogButtonRole.Danger),
                        new DialogButton("keep", T("participant_erase_keep_name"), DialogButtonRole.Primary)
                    },
                    closeOnBackdrop: true, showClose: true));
                // Only the two erase buttons continue; cancel, the close button or a backdrop tap
                // end the action.
                if (erase is not ("anon" or "keep")) break;
                // "anon" sends anonymizeName=true and "keep" sends false; the response is used
                // only to check for success.
                if (await _apiService.PostAsync<object, GroupMemberDto>(path + "/erase-personal-data?anonymizeName=" + (erase == "anon" ? "true" : "false"), new { }) != null)
                    await ReloadAfterChangeAsync();
                else
                    await _dialogs.ErrorAsync(_apiService.LastError);
                break;
            case "delete":
                if (!await _dialogs.ConfirmAsync(T("participant_delete"), string.Format(T("participant_delete_body"), p.DisplayName), T("participant_delete"), destructive: true))
                    break;
                // When the server refuses with the "has_activity" code, the user gets an info
                // alert instead of a generic error.
                if (await _apiService.DeleteAsync(path))
                    await ReloadAfterChangeAsync();
                else if (_apiService.LastErrorCode == "has_activity")
                    await _dialogs.AlertAsync(T("participant_delete"), string.Format(T("participant_delete_has_activity"), p.DisplayName), DialogKind.Info);
                else
                    await _dialogs.ErrorAsync(_apiService.LastError);
                break;
        }
    }

    /// <summary>
    /// Builds the menu for an account member from the viewer's rights. If no option applies, only
    /// the member's role and email are shown.
    /// </summary>
    private async Task OpenAccountMemberAsync(MemberRow row)
    {
        var m = row.Source;
        // A null GroupDetail makes this false, so owner-only options are hidden.
        bool isOwner = GroupDetail?.CurrentUserRole == "Owner";
        var options = new List<DialogOption>();
        // Own members can print their personal report, and managers can print anyone's.
        if (row.IsMe || CanManage)
            options.Add(new DialogOption("print", T("print_personal"), "\uE0B6", false, T("print_personal_hint")));
        if (CanManage && !IsArchived)
        {
            options.Add(new DialogOption("status", T("member_status"), "\uE067", false, T($"member_status_{m.Status}")));
            options.Add(new DialogOption("weight", T("split_weight"), "\uE212", false, string.Format(T("split_weight_hint"), _appDialogs.SplitWeightText(m.SplitWeight))));
        }
        // Only the owner can change the role of, or hand ownership to, another member who is not
        // already the owner, and only while the group is active.
        if (isOwner && !row.IsMe && !IsArchived && m.Role != "Owner")
        {
            // Both labels share the "role" key; MemberRoleAsync receives the member and works out
            // the direction of the change.
            options.Add(m.Role == "Admin"
                ? new DialogOption("role", T("member_remove_admin"), "\uE1A4", false, T("member_remove_admin_hint"))
                : new DialogOption("role", T("member_make_admin"), "\uE1A4", false, T("member_make_admin_hint")));
            options.Add(new DialogOption("owner", T("transfer_ownership"), "\uE5C5", false, T("transfer_ownership_hint")));
        }
        if (CanManage && !row.IsMe && !IsArchived)
            options.Add(new DialogOption("guest", T("guest_link_share"), "\uE4A8", false, T("guest_link_person_hint")));
        if (options.Count == 0)
        {
            await _dialogs.AlertAsync(m.DisplayName, row.RoleText + " · " + m.Email);
            return;
        }
        var choice = await _dialogs.ChooseAsync(m.DisplayName, options, row.RoleText + " · " + m.Email);
        switch (choice)
        {
            case "print":
                await _print.ShowAsync(GroupDetail!, new PrintPreset("personal", m.UserId));
                break;
            case "status":
                if (await _appDialogs.MemberStatusAsync(GroupDetail!.Id, m))
                    await ReloadAfterChangeAsync();
                break;
            case "weight":
                if (await _appDialogs.MemberSplitWeightAsync(GroupDetail!.Id, m))
                    await ReloadAfterChangeAsync();
                break;
            case "role":
                if (await _appDialogs.MemberRoleAsync(GroupDetail!.Id, m))
                    await ReloadAfterChangeAsync();
                break;
            case "owner":
                if (await _appDialogs.TransferOwnershipAsync(GroupDetail!.Id, m))
                    await ReloadAfterChangeAsync();
                break;
            case "guest":
                await _appDialogs.ShareGuestLinkAsync(GroupDetail!.Id, m.UserId, m.DisplayName);
                break;
        }
    }

    [RelayCommand]
    private async Task ShowInviteCodeAsync()
    {
        if (GroupDetail == null) return;
        // Regeneration is offered only to managers of a non-archived group. A true result starts
        // the regeneration flow, which asks for its own confirmation.
        if (await _appDialogs.ShowInviteCodeAsync(GroupDetail.InviteCode, CanManage && !IsArchived, GroupDetail.Name))
            await RegenerateInviteCodeAsync();
    }

    [RelayCommand]
    private async Task ShareInviteAsync(string channel)
    {
        if (GroupDetail == null || string.IsNullOrEmpty(InviteCode)) return;
        // The code is copied to a local before the await, so the URL factory uses the value from
        // the moment sharing started.
        var code = InviteCode;
        // ShareHelper gets a factory rather than a fixed URL, so each channel gets an invite URL
        // built for that channel and the current language.
        await ShareHelper.ShareAsync(_apiService, channel, "invite", string.Format(T("share_invite_text"), GroupDetail.Name),
            channel => ShareHelper.InviteUrl(code, Localization.CurrentLanguage, channel));
    }

    [RelayCommand]
    private async Task CopyInviteCodeAsync()
    {
        if (string.IsNullOrEmpty(InviteCode)) return;
        // If copying fails, the code is shown in a warning instead, so the user can copy it by
        // hand.
        if (await ClipboardHelper.TryCopyAsync(InviteCode))
            await _dialogs.AlertAsync(T("copied"), string.Format(T("invite_code_copied"), InviteCode), DialogKind.Success);
        else
            await _dialogs.AlertAsync(T("invite_code"), string.Format(T("copy_failed_manual"), InviteCode), DialogKind.Warning);
    }

    [RelayCommand]
    private async Task RemoveMemberAsync(MemberRow member)
    {
        if (member == null || !member.CanRemove) return;
        var message = string.Format(T("confirm_remove_member"), member.Name);
        // A balance of at least 0.005 in either direction adds a warning to the message but does
        // not block removal. For example, 0.004 adds nothing and 0.005 adds the warning.
        if (Math.Abs(member.Balance) >= 0.005m) message += $"\n\n{string.Format(T("member_has_balance"), member.Name, member.BalanceText)}";
        bool ok = await _dialogs.ConfirmAsync(T("remove_member"), message, T("remove_member"), destructive: true);
        if (!ok) return;
        // Removal goes to the members endpoint, unlike participant deletion, which goes to the
        // participants path.
        bool deleted = await _apiService.DeleteAsync($"groups/{GroupId}/members/{member.UserId}");
        if (deleted) await ReloadAfterChangeAsync();
        else await _dialogs.ErrorAsync(_apiService.LastError);
    }

    private async Task NewSeasonAsync()
    {
        if (GroupDetail == null) return;
        // A null result means the dialog was cancelled or produced no new group.
        var created = await _appDialogs.NewSeasonAsync(GroupDetail);
        if (created == null) return;
        // Data is marked as changed before navigating, and the app then moves to the new season's
        // group instead of reloading this one.
        DataChangeTracker.MarkChanged();
        await _navigator.PushGroupDetailAsync(created.Id);
    }

    private async Task EditGroupAsync()
    {
        if (GroupDetail == null) return;
        // Whether the group has no expenses is passed with the current values, so the currency is
        // open to change only in a group without expenses.
        var form = await _appDialogs.GroupFormAsync(T("edit_group"), T("save"), GroupDetail.Name, GroupDetail.Description,
            GroupDetail.Currency, GroupDetail.ExpenseCount == 0, GroupDetail.Kind, GroupDetail.StartDate, GroupDetail.EndDate, GroupDetail.Budget);
        if (form == null) return;
        // An unchanged currency is sent as null. For example, EUR to EUR sends null, while EUR to
        // USD sends "USD".
        string? currency = form.Currency == GroupDetail.Currency ? null : form.Currency;
        // SetPeriodAndBudget is always true here, so the form's start date, end date and budget
        // are sent on every edit. A null description is sent as an empty string.
        var result = await _apiService.PutAsync<UpdateGroupRequest, GroupDto>("groups/" + GroupId,
            new UpdateGroupRequest(form.Name, form.Description ?? string.Empty, currency, form.Kind, SetPeriodAndBudget: true,
                form.StartDate, form.EndDate, form.Budget));
        if (result != null)
            await ReloadAfterChangeAsync();
        else
            await _dialogs.ErrorAsync(_apiService.LastError);
    }

    private async Task ManageGroupPhotoAsync()
    {
        var options = new List<DialogOption> { new("change", T("change_photo"), "\uE0F9", false, T("photo_rules")) };
        // Removal is offered only when a group image currently exists.
        if (HasGroupImage)
            options.Add(new DialogOption("remove", T("remove_photo"), "\uE18E", true));
        var choice = await _dialogs.ChooseAsync(T("group_photo"), options);
        if (choice == null) return;
        if (choice == "remove")
        {
            bool deleted = await _apiService.DeleteAsync("groups/" + GroupId + "/image");
            if (deleted)
            {
                // RemoteImages is invalidated before the reload, the same step taken after a
                // successful upload.
                RemoteImages.Invalidate();
                await ReloadAfterChangeAsync();
            }
            else
                await _dialogs.ErrorAsync(_apiService.LastError);
            return;
        }
        try
        {
            var picked = await MediaPicker.Default.PickPhotoAsync(PhotoPicking.Avatar(T("group_photo")));
            if (picked == null) return;
            // The picked photo is copied into the cache directory under a fixed name plus its
            // original extension, so each upload overwrites the previous copy.
            string localPath = Path.Combine(FileSystem.CacheDirectory, "group_upload" + Path.GetExtension(picked.FileName));
            // The nested using blocks dispose the destination stream before the upload reads the
            // file, so all bytes have been written first.
            await using (var source = await picked.OpenReadAsync())
            {
                await using (var dest = File.Create(localPath))
                {
                    await source.CopyToAsync(dest);
                }
            }
            // The copied file is posted as multipart form data under the field name "file".
            var uploaded = await _apiService.PostMultipartAsync<object>("groups/" + GroupId + "/image", localPath, "file");
            if (uploaded != null)
            {
                RemoteImages.Invalidate();
                await ReloadAfterChangeAsync();
            }
            else
                await _dialogs.ErrorAsync(_apiService.LastError);
        }
        catch (Exception ex)
        {
            // Any exception from picking, copying or uploading ends up in this single error
            // dialog.
            await _dialogs.ErrorAsync(ex.Message);
        }
    }

    [RelayCommand]
    private async Task UnarchiveAsync()
    {
        // Non-managers are ignored silently, with no dialog.
        if (!CanManage) return;
        var result = await _apiService.PostAsync<object, object>("groups/" + GroupId + "/unarchive", new { });
        if (result != null) await ReloadAfterChangeAsync();
        else await _dialogs.ErrorAsync(_apiService.LastError);
    }

    private async Task RegenerateInviteCodeAsync()
    {
        bool ok = await _dialogs.ConfirmAsync(T("regenerate_code"), T("confirm_regenerate_code"), T("regenerate_code"), null, false, null, DialogKind.Warning);
        if (!ok) return;
        // The response is read as a string dictionary. Success needs an "inviteCode" entry, so a
        // reply without that key still shows LastError.
        var result = await _apiService.PostAsync<object, Dictionary<string, string>>("groups/" + GroupId + "/invite-code/regenerate", new { });
        if (result != null && result.TryGetValue("inviteCode", out var code))
        {
            await ReloadAfterChangeAsync();
            // The new code is shown with false as the second argument, the same slot that in
            // ShowInviteCodeAsync allows regeneration.
            await _appDialogs.ShowInviteCodeAsync(code, false);
        }
        else
        {
            await _dialogs.ErrorAsync(_apiService.LastError);
        }
    }

    // Offers to settle up before going on (shared with leaving a group while in debt). Returns
    // "cancel"/"proceed"/"settle".
    private async Task<string> SettleFirstAsync(string title, string message, string proceedText)
    {
        var choice = await _dialogs.ShowAsync(new DialogPage(title, message, DialogKind.Warning, null,
            new[]
            {
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("proceed", proceedText, DialogButtonRole.Danger),
                new DialogButton("settle", T("settle_first"), DialogButtonRole.Primary)
            },
            closeOnBackdrop: true, showClose: true));
        // Navigation happens here, so callers only need to stop when the result is "settle".
        if (choice == "settle")
            await _navigator.PushSettlementsAsync(GroupId);
        return choice;
    }

    /// <summary>
    /// Managers and plain members get different wording for the archived notice.
    /// </summary>
    private Task ArchivedNoticeAsync() => _dialogs.AlertAsync(T("group_archived"),
        CanManage ? T("archived_notice_manager") : T("archived_notice_member"));

    /// <summary>
    /// Resolves the image URL, updates HasGroupImage at once, and loads the bitmap off the UI
    /// thread.
    /// </summary>
    private void ApplyGroupImage(string? imageUrl)
    {
        string? resolved = _authService.ResolveAvatarUrl(imageUrl);
        HasGroupImage = !string.IsNullOrWhiteSpace(resolved);
        // The counter is bumped even when there is no image, so a load still in flight from an
        // earlier call is ignored when it finishes.
        int request = ++_groupImageRequest;
        if (!HasGroupImage)
        {
            GroupImage = null;
            return;
        }
        // Fire-and-forget: the caller does not wait for the download.
        _ = Task.Run(async () =>
        {
            var image = await RemoteImages.LoadAsync(resolved);
            // GroupImage is set on the main thread because the UI binds to it.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A stale or failed load is dropped. For example, if call A (request 1) finishes
                // after call B (request 2), then 1 ≠ 2 and A's image is discarded; a null image
                // keeps whatever is shown.
                if (request == _groupImageRequest && image != null)
                    GroupImage = image;
            });
        });
    }
    [RelayCommand]
    private Task BackAsync()
    {
        return _navigator.PopAsync();
    }

    /// <summary>
    /// Exposes the class's Money formatter through a public method.
    /// </summary>
    public string FormatMoney(decimal amount) => Money(amount);
}
