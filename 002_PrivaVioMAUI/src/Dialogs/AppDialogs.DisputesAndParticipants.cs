/*
 * Dialog flows for disputes, guest links, new-season copies and managed participants, each built
 * from `_dialogs` pages and `_api` REST calls. The list flows (disputes, guest links) loop: reload
 * from the server, let the user pick one, act on it, and repeat until the list is empty or the
 * user cancels. They return whether anything changed. The form flows send their request inside the
 * primary button's async callback, which returns true once the server accepted it and false after
 * showing an error. The result is written to a local captured by the callback and read after
 * `ShowAsync` reports which button closed the page. Failures are reported from `_api.LastError` or
 * `_api.LastErrorCode` after a null reply.
 */
using System.Net.Http.Json;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Shapes;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs
{
    /// <summary>Lists open disputes – the group admins decide on each one (accept triggers the editing).</summary>
    public async Task<bool> DisputesAsync(Guid groupId, string currency)
    {
        // Stays true once any dispute was handled, so the caller learns about changes even if the
        // user cancels later in the loop.
        var changed = false;
        while (true)
        {
            // The open disputes are reloaded on each pass, so a dispute that was just resolved or
            // withdrawn drops out before the next choice.
            var disputes = await _api.GetAsync<List<DisputeDto>>($"groups/{groupId}/disputes?openOnly=true");
            // A null list means the request failed; the error is shown and whatever was changed so
            // far is returned.
            if (disputes == null) { await _dialogs.ErrorAsync(_api.LastError); return changed; }
            // Reached on first load when nothing is open, and again after the last open dispute
            // has been handled.
            if (disputes.Count == 0)
            {
                await _dialogs.AlertAsync(T("disputes_title"), T("disputes_none"), DialogKind.Success);
                return changed;
            }

            // The option id is the dispute Id as text. The description joins the raiser's name and
            // the reason text looked up from a key built from `Reason`, and quotes the message
            // only when it isn't blank.
            var options = disputes.Select(d => new DialogOption(d.Id.ToString(),
                $"{d.ExpenseDescription} · {Money(d.ExpenseAmount, currency)}",
                "\uE193",
                Description: $"{string.Format(T("dispute_by"), d.RaisedByName)} · {T($"dispute_reason_{d.Reason}")}" +
                             (string.IsNullOrWhiteSpace(d.Message) ? string.Empty : $" — “{d.Message}”")));
            var pick = await _dialogs.ChooseAsync(T("disputes_title"), options, T("disputes_intro"));
            // Null means the chooser was dismissed, which ends the loop.
            if (pick == null) return changed;
            // The id always matches, because the options were built from this same list.
            var dispute = disputes.First(d => d.Id.ToString() == pick);
            if (await HandleDisputeAsync(dispute)) changed = true;
        }
    }

    /// <summary>
    /// Shows one dispute and performs the chosen action; returns true only when a server call
    /// succeeded, false on cancel or failure.
    /// </summary>
    private async Task<bool> HandleDisputeAsync(DisputeDto dispute)
    {
        var details = DetailsView.Create(
            (T("description"), dispute.ExpenseDescription),
            (T("date"), _loc.FormatDate(dispute.ExpenseDate)),
            (T("dispute_reason"), T($"dispute_reason_{dispute.Reason}")),
            (T("dispute_message"), string.IsNullOrWhiteSpace(dispute.Message) ? "–" : dispute.Message));
        // The buttons follow the server's flags. Cancel is always shown, withdraw only with
        // `CanWithdraw`, and reject plus accept-or-remove only with `CanResolve`. With neither
        // flag only cancel remains, next to the waiting message.
        var buttons = new List<DialogButton> { new("cancel", T("cancel"), DialogButtonRole.Tertiary) };
        if (dispute.CanWithdraw) buttons.Add(new("withdraw", T("dispute_withdraw"), DialogButtonRole.Secondary));
        if (dispute.CanResolve)
        {
            buttons.Add(new("reject", T("dispute_reject"), DialogButtonRole.Secondary));
            // With `CanRemoveParticipant` the primary button's id is "remove" instead of "accept";
            // both ids share one case below.
            buttons.Add(new(dispute.CanRemoveParticipant ? "remove" : "accept",
                dispute.CanRemoveParticipant
                    ? string.Format(T("dispute_accept_remove"), dispute.RaisedByName)
                    : T("dispute_accept"), DialogButtonRole.Primary));
        }

        // Picks one of three texts: the remove hint, the plain handling hint, or the waiting text
        // when the user cannot resolve.
        var message = dispute.CanResolve
            ? dispute.CanRemoveParticipant ? T("dispute_handle_remove_hint") : T("dispute_handle_hint")
            : T("dispute_waiting");
        var choice = await _dialogs.ShowAsync(new DialogPage(string.Format(T("dispute_from"), dispute.RaisedByName),
            message, DialogKind.Question, details, buttons, true, true, 560));

        // Successful cases return true directly; a failed call breaks out to the shared error
        // alert after the switch.
        switch (choice)
        {
            case "withdraw":
                // Withdraw posts an empty body; any non-null reply counts as success.
                if (await _api.PostAsync<object, object>($"disputes/{dispute.Id}/withdraw", new { }) != null) return true;
                break;
            case "reject":
            {
                var note = await _dialogs.PromptAsync(T("dispute_reject"), T("dispute_note"),
                    T("dispute_reject_hint"), confirmText: T("dispute_reject"));
                // A null note means the prompt was cancelled, so nothing is sent and no error is
                // shown.
                if (note == null) return false;
                if (await _api.PostAsync<ResolveDisputeRequest, DisputeDto>($"disputes/{dispute.Id}/resolve",
                        new ResolveDisputeRequest("reject", note, false)) != null) return true;
                break;
            }
            case "accept":
            case "remove":
            {
                // The same accept request is sent for both buttons; only this flag tells the
                // server to also remove the person.
                var removePerson = choice == "remove";
                if (await _api.PostAsync<ResolveDisputeRequest, DisputeDto>($"disputes/{dispute.Id}/resolve",
                        new ResolveDisputeRequest("accept", null, removePerson)) != null)
                {
                    // Only a plain accept gets the info alert about editing; the remove path
                    // returns without one.
                    if (!removePerson)
                        await _dialogs.AlertAsync(T("dispute_accepted_title"), T("dispute_accepted_edit"), DialogKind.Info);
                    return true;
                }
                break;
            }
            // Cancel, dismissal or any other id returns without a server call or an error.
            default:
                return false;
        }

        // Reached only through a break after a failed server call.
        await _dialogs.ErrorAsync(_api.LastError);
        return false;
    }

    /// <summary>Creates a guest link for a participant (optionally only one expense) and offers sharing it.</summary>
    public async Task ShareGuestLinkAsync(Guid groupId, Guid participantId, string participantName,
        Guid? expenseId = null, Guid? activityId = null, string? scopeName = null)
    {
        // Link validity in days; `SelectedIndex = 1` preselects 30.
        int[] days = [7, 30, 90];
        var picker = new Picker
        {
            ItemsSource = days.Select(d => string.Format(T("guest_link_days"), d)).ToList(),
            SelectedIndex = 1
        };

        var body = new VerticalStackLayout { Spacing = 12 };
        // Uses the whole-group text when `scopeName` is null and the single-item text otherwise.
        body.Add(Hint(scopeName == null
            ? string.Format(T("guest_link_scope_group"), participantName)
            : string.Format(T("guest_link_scope_item"), participantName, scopeName)));
        body.Add(FieldLabel(T("guest_link_valid")));
        body.Add(WrapInput(picker));
        body.Add(SmallHint(T("guest_link_privacy")));

        // Written by the create callback and read once the page has closed.
        GuestLinkDto? link = null;
        var page = new DialogPage(string.Format(T("guest_link_title"), participantName), null, DialogKind.None, body,
            new[] { new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                    new DialogButton("create", T("guest_link_create"), DialogButtonRole.Primary,
                        async () =>
                        {
                            link = await _api.PostAsync<CreateGuestLinkRequest, GuestLinkDto>(
                                $"groups/{groupId}/guest-links",
                                new CreateGuestLinkRequest(participantId, expenseId, activityId,
                                    days[Math.Max(0, picker.SelectedIndex)]));
                            // A reply without a Url is treated as a failure, just like a null
                            // reply.
                            if (link?.Url != null) return true;
                            await _dialogs.ErrorAsync(_api.LastError);
                            return false;
                        }) }, true, true, 520);
        // Stops on cancel or dismissal; the `Url` check also guarantees `link` is non-null below.
        if (await _dialogs.ShowAsync(page) != "create" || link?.Url == null) return;

        var url = link.Url;
        var result = new VerticalStackLayout { Spacing = 12 };
        result.Add(new Label { Text = T("guest_link_ready_body"), FontSize = 14, TextColor = Brand.Charcoal });
        result.Add(CopyRow(url, false));
        // `ExpiresAt` is converted to local time before formatting, so the shown date matches the
        // user's zone.
        result.Add(SmallHint(string.Format(T("guest_link_until"), _loc.FormatDate(link.ExpiresAt.ToLocalTime()))));
        var share = await _dialogs.ShowAsync(new DialogPage(T("guest_link_ready"), null, DialogKind.Success, result,
            new[] { new DialogButton("done", T("done"), DialogButtonRole.Tertiary),
                    new DialogButton("share", T("share"), DialogButtonRole.Primary) }, true, true, 560));
        // The system share sheet opens only for the share button; done or dismissal ends the flow.
        if (share == "share")
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = string.Format(T("guest_link_title"), participantName),
                Text = string.Format(T("guest_link_share_text"), participantName, url),
                Uri = url
            });
    }

    /// <summary>Lists guest links; managers can revoke active ones.</summary>
    public async Task<bool> GuestLinksAsync(Guid groupId)
    {
        // Stays true once any link was revoked, across all passes of the loop.
        var changed = false;
        while (true)
        {
            // The full list is reloaded each pass, so a revoked link disappears from the next
            // choice.
            var links = await _api.GetAsync<List<GuestLinkDto>>($"groups/{groupId}/guest-links");
            if (links == null) { await _dialogs.ErrorAsync(_api.LastError); return changed; }
            // Only active links are listed; when none are active the flow ends with the empty-list
            // alert.
            var active = links.Where(l => l.IsActive).ToList();
            if (active.Count == 0)
            {
                await _dialogs.AlertAsync(T("guest_links_title"), T("guest_links_none"), DialogKind.Info);
                return changed;
            }

            // The title adds the scope name when the link is limited to one item. The description
            // shows the expiry and the last-opened date ("–" if never opened), plus a confirmed
            // marker when `ConfirmedAt` is set.
            var pick = await _dialogs.ChooseAsync(T("guest_links_title"), active.Select(l => new DialogOption(
                l.Id.ToString(),
                l.ScopeName == null ? l.ParticipantName : $"{l.ParticipantName} · {l.ScopeName}",
                "\uE4A8",
                Description: string.Format(T("guest_link_status"), _loc.FormatDate(l.ExpiresAt.ToLocalTime()),
                                 l.LastOpenedAt.HasValue ? _loc.FormatDate(l.LastOpenedAt.Value.ToLocalTime()) : "–") +
                             (l.ConfirmedAt.HasValue ? " · " + T("guest_link_confirmed") : string.Empty))), T("guest_links_hint"));
            if (pick == null) return changed;
            var link = active.First(l => l.Id.ToString() == pick);
            // Picking a link leads straight to the revoke confirmation; declining continues with a
            // fresh list.
            if (!await _dialogs.ConfirmAsync(T("guest_link_revoke"),
                    string.Format(T("guest_link_revoke_body"), link.ParticipantName),
                    T("guest_link_revoke"), destructive: true)) continue;
            // On success `changed` is set; on failure the error is shown; either way the loop
            // reloads.
            if (await _api.DeleteAsync($"guest-links/{link.Id}")) changed = true;
            else await _dialogs.ErrorAsync(_api.LastError);
        }
    }

    /// <summary>"New season" copy of a group: same participants (without their identities), no expenses or activities.</summary>
    /// <returns>The new group, or null when cancelled.</returns>
    public async Task<GroupDto?> NewSeasonAsync(GroupDetailDto group)
    {
        // The name is prefilled from `SuggestNextName`, e.g. "Ski trip 2026/27" becomes "Ski trip
        // 2027/28".
        var nameField = new InputField { Label = T("group_name"), Text = SuggestNextName(group.Name), Icon = "\uE1A4", MaxLength = 80 };
        var start = new DatePicker { Date = DateTime.Today, Format = "d MMM yyyy" };
        // The default end date is ten months from today for a team and one month from today for
        // any other kind.
        var end = new DatePicker { Date = DateTime.Today.AddMonths(group.Kind == "team" ? 10 : 1), Format = "d MMM yyyy" };

        // Default to dated when the parent group is dated, or for a team or trip.
        var (periodRow, periodBox) = CheckRow(T("group_period_set"),
            group.StartDate.HasValue || group.Kind is "team" or "trip");
        // Starts visible exactly when the checkbox starts checked and then follows every change of
        // it.
        var dates = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12, IsVisible = periodBox.IsChecked };
        dates.Add(WrapInput(start), 0, 0);
        dates.Add(WrapInput(end), 1, 0);
        periodBox.CheckedChanged += (_, e) => dates.IsVisible = e.Value;

        var (participantsRow, participantsBox) = CheckRow(T("season_include_without_app"), true);
        var (archiveRow, archiveBox) = CheckRow(T("season_archive_current"), false);

        var body = new VerticalStackLayout { Spacing = 14 };
        body.Add(Hint(T("season_intro")));
        body.Add(nameField);
        body.Add(periodRow);
        body.Add(dates);
        // The row is only shown when some member is managed; otherwise its checkbox keeps its
        // default of true and is still sent.
        if (group.Members.Any(m => m.IsManaged)) body.Add(participantsRow);
        body.Add(archiveRow);
        // A settled group has nothing to balance out – the hint stays hidden until there's real debt.
        var openBalances = group.Balances.Any(b => Math.Abs(b.Balance) >= 0.01m);
        if (openBalances) body.Add(SmallHint(T("season_open_balances")));

        GroupDto? created = null;
        var page = new DialogPage(T("season_new"), null, DialogKind.None, body,
            new[] { new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                    new DialogButton("create", T("season_create"), DialogButtonRole.Primary, async () =>
                    {
                        // Clears the previous error first, so a corrected form doesn't keep an old
                        // message.
                        nameField.ErrorText = string.Empty;
                        if (string.IsNullOrWhiteSpace(nameField.Text)) { nameField.ErrorText = T("field_required"); return false; }
                        // The date order is only checked with the period on; its error is shown on
                        // the name field as well.
                        if (periodBox.IsChecked && end.Date < start.Date) { nameField.ErrorText = T("period_end_before_start"); return false; }
                        created = await _api.PostAsync<CopyGroupRequest, GroupDto>($"groups/{group.Id}/copy",
                            new CopyGroupRequest(nameField.Text.Trim(),
                                periodBox.IsChecked ? AsUtcDate(start.Date ?? DateTime.Today) : null,
                                periodBox.IsChecked ? AsUtcDate(end.Date ?? DateTime.Today) : null,
                                group.Budget, participantsBox.IsChecked, archiveBox.IsChecked));
                        if (created != null) return true;
                        // Falls back to the generic text when the API left no error message.
                        nameField.ErrorText = _api.LastError ?? T("error_generic");
                        return false;
                    }) }, true, true, 520);
        // The created group is returned only when the page closed through create; every other way
        // out yields null.
        return await _dialogs.ShowAsync(page) == "create" ? created : null;
    }

    /// <summary>Suggests the next season name: "Ski trip 2026/27" -> "Ski trip 2027/28"; a bare year is incremented;
    /// anything else is only suffixed with "(2)" since there is no safe blind guess.</summary>
    internal static string SuggestNextName(string name)
    {
        // "2026/27", "2026-27", "2026/2027" – the last component wins.
        var season = System.Text.RegularExpressions.Regex.Match(name, @"(\d{4})(\s*[-/–]\s*)(\d{2,4})");
        // The first match is replaced, and the separator, including spaces, is kept as found.
        // "2026/27" gives y1=2026 and y2=27; with two digits the result is (27+1)%100 = "28",
        // giving "2027/28". "2099/99" rolls to "2100/00", and "2026-2027" becomes "2027-2028".
        if (season.Success && int.TryParse(season.Groups[1].Value, out var y1) && int.TryParse(season.Groups[3].Value, out var y2))
        {
            var y2s = season.Groups[3].Value.Length == 2 ? ((y2 + 1) % 100).ToString("00") : (y2 + 1).ToString();
            return name[..season.Index] + (y1 + 1) + season.Groups[2].Value + y2s + name[(season.Index + season.Length)..];
        }
        // Only a standalone year from 2000 to 2099 matches, e.g. "Cup 2025" becomes "Cup 2026";
        // `int.Parse` cannot fail on these four digits.
        var year = System.Text.RegularExpressions.Regex.Match(name, @"\b(20\d{2})\b");
        if (year.Success) return name[..year.Index] + (int.Parse(year.Value) + 1) + name[(year.Index + year.Length)..];
        // Without any year in the name, " (2)" is appended, e.g. "Tennis" becomes "Tennis (2)".
        return name + " (2)";
    }

    /// <summary>Small inline hint with an icon, for useful nudges inside dialogs (e.g. ask for permission when offline).</summary>
    private static View Hint(string text)
    {
        // The icon column sizes to its glyph and the text takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 10
        };
        grid.Add(new Label { Text = "\uE0FE", FontFamily = "Lucide", FontSize = 16, TextColor = Brand.DeepTeal, VerticalOptions = LayoutOptions.Start }, 0, 0);
        grid.Add(new Label { Text = text, FontSize = 13, TextColor = Brand.Charcoal }, 1, 0);
        // Tinted background with no stroke and rounded corners, so the hint stands apart from the
        // input fields.
        return new Border
        {
            BackgroundColor = Brand.TealTint, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 }, Padding = new Thickness(12, 10),
            Content = grid
        };
    }

    /// <summary>
    /// Returns null when cancelled; on save it returns the added member or, when the user chose to
    /// invite instead, the email to invite.
    /// </summary>
    public async Task<AddParticipantResult?> AddParticipantAsync(Guid groupId, string groupName)
    {
        var form = new ParticipantForm(this, language: _loc.CurrentLanguage);
        GroupMemberDto? added = null;
        // Set only on the invite-instead path, in which case `added` stays null.
        string? inviteInstead = null;

        var page = new DialogPage(T("participant_add_title"), string.Format(T("participant_add_hint"), groupName),
            DialogKind.None, form.View,
            new[] { new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                    new DialogButton("save", T("add"), DialogButtonRole.Primary, async () =>
                    {
                        // Invalid input returns before any server call.
                        if (!form.Validate()) return false;
                        var request = new CreateManagedParticipantRequest(form.Name, form.Email, form.Language, form.Note, form.Consent, null, false);
                        added = await _api.PostAsync<CreateManagedParticipantRequest, GroupMemberDto>($"groups/{groupId}/participants", request);
                        if (added != null) return true;

                        // A null reply is branched on the API's error code; each branch decides
                        // whether the dialog may close.
                        switch (_api.LastErrorCode)
                        {
                            case "account_exists":
                                var choice = await _dialogs.ChooseAsync(
                                    T("participant_has_account_title"),
                                    new[]
                                    {
                                        new DialogOption("invite", T("invite_member"), "\uE1A2", false, T("participant_invite_instead_hint")),
                                        new DialogOption("anyway", T("participant_add_anyway"), "\uE19F", false, T("participant_add_anyway_hint")),
                                    },
                                    T("participant_has_account_body"));
                                // Inviting closes the dialog as saved without creating a
                                // participant; the form's email is passed to the caller.
                                if (choice == "invite")
                                {
                                    inviteInstead = form.Email;
                                    return true;
                                }
                                // Any other answer, including dismissing the chooser, keeps the
                                // form without a second request.
                                if (choice != "anyway")
                                    return false;

                                // Repeats the same request as a copy with `IgnoreExistingAccount`
                                // set to true.
                                added = await _api.PostAsync<CreateManagedParticipantRequest, GroupMemberDto>(
                                    $"groups/{groupId}/participants", request with { IgnoreExistingAccount = true });
                                if (added != null)
                                    return true;
                                form.ShowError(_api.LastError);
                                return false;
                            case "consent_required":
                                form.ShowConsentError();
                                return false;
                            case "limit_members":
                                // The plan limit text is followed by the note from
                                // `settle_always_free`.
                                form.ShowError(PlanLimits.LimitText(_loc, "limit_members") + " " + T("settle_always_free"));
                                return false;
                            default:
                                form.ShowError(_api.LastError);
                                return false;
                        }
                    })
            }, true, true, 520);
        FocusOnAppear(page, form.NameField);

        var result = await _dialogs.ShowAsync(page);
        // `added` is passed as non-null, but after the invite branch it is null and only
        // `inviteInstead` carries the outcome.
        return result == "save" ? new AddParticipantResult(added!, inviteInstead) : null;
    }

    public async Task<bool> EditParticipantAsync(Guid groupId, GroupMemberDto participant,
        IReadOnlyList<GroupMemberDto> members, bool canChooseManager)
    {
        var form = new ParticipantForm(this, participant.DisplayName, participant.ContactEmail, participant.Language, participant.Note);
        // The manager candidates are the non-managed members sorted by name; the picker's index
        // maps straight into this list.
        var managers = members.Where(m => !m.IsManaged).OrderBy(m => m.DisplayName).ToList();
        var managerPicker = new Picker
        {
            ItemsSource = managers.Select(m => m.DisplayName).ToList(),
            SelectedIndex = managers.FindIndex(m => m.UserId == participant.ManagedByUserId)
        };
        // The picker is only shown when the caller allows choosing a manager; otherwise no manager
        // id is taken from it.
        if (canChooseManager)
        {
            var block = new VerticalStackLayout { Spacing = 6 };
            block.Add(FieldLabel(T("participant_manager")));
            block.Add(WrapInput(managerPicker));
            block.Add(SmallHint(T("participant_manager_hint")));
            form.View.Add(block);
        }

        // The label names the current manager, or falls back to the generic manager text when
        // there is none.
        var (payViaRow, payViaBox) = CheckRow(string.Format(T("participant_pay_via_manager"),
            participant.ManagedByName ?? T("participant_manager")), participant.PayViaManager);
        form.View.Add(payViaRow);
        form.View.Add(SmallHint(T("participant_pay_via_manager_hint")));

        var page = new DialogPage(T("participant_edit_title"), null, DialogKind.None, form.View,
            new[] { new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                    new DialogButton("save", T("save"), DialogButtonRole.Primary, async () =>
                    {
                        if (!form.Validate()) return false;
                        // Null when choosing isn't allowed or nothing is selected.
                        var managerId = canChooseManager && managerPicker.SelectedIndex >= 0
                            ? managers[managerPicker.SelectedIndex].UserId : (Guid?)null;
                        // A null email or note is sent as an empty string.
                        var request = new UpdateManagedParticipantRequest(form.Name, form.Email ?? string.Empty, form.Language,
                            form.Note ?? string.Empty, form.Consent,
                            managerId != participant.ManagedByUserId ? managerId : null, payViaBox.IsChecked);
                        var updated = await _api.PutAsync<UpdateManagedParticipantRequest, GroupMemberDto>(
                            $"groups/{groupId}/participants/{participant.UserId}", request);
                        if (updated != null) return true;
                        // A missing consent is shown on the consent field; any other failure is
                        // shown as a general form error.
                        if (_api.LastErrorCode == "consent_required") form.ShowConsentError(); else form.ShowError(_api.LastError);
                        return false;
                    })
            }, true, true, 520);
        // True only when the dialog closed through save after a successful update.
        return await _dialogs.ShowAsync(page) == "save";
    }
}
