/*
 * Builds two modal dialogs for a group: a form that creates or edits a recurring allowance, and an
 * invite flow that sends an email invitation and then reports the outcome. Each dialog stacks its
 * controls in a VerticalStackLayout and wraps them in a DialogPage. Its primary button runs an
 * async callback that calls _api. A callback that returns false keeps the dialog open and shows an
 * error, while true lets it close. Locals captured by those callbacks (saved, limitCode, response)
 * are read after ShowAsync returns, so follow-up notices and result dialogs appear only once the
 * first dialog has closed.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs
{
    public async Task<bool> AllowanceFormAsync(GroupDetailDto group, AllowanceDto? existing, Guid me)
    {
        var editing = existing != null;
        // The child defaults to the existing allowance's child, otherwise to the first member who
        // is not a shared account.
        var childPicker = MemberPicker(group, m => !m.IsSharedAccount,
            existing?.ChildUserId ?? group.Members.FirstOrDefault(m => !m.IsSharedAccount)?.UserId, out var children);
        // Once an allowance exists its child cannot be changed here, though the save request still
        // reads the picker's current selection.
        childPicker.IsEnabled = !editing;
        var giverPicker = MemberPicker(group, m => !m.IsSharedAccount, existing?.GivenByUserId ?? me, out var givers);

        // The person's one chosen buddy — at most one more than the given-by.
        var secondCandidates = group.Members
            .Where(m => m.Status != "left" && !m.IsSharedAccount).ToList();
        // A second giver is preselected only when the stored list holds more than one id, and it
        // is taken from position 1.
        Guid? preselectedSecond = existing?.GiverUserIds is { Count: > 1 } ? existing.GiverUserIds[1] : null;
        // Index 0 is the "none" entry, so each candidate sits one place later. A candidate found
        // at index 2 becomes SelectedIndex 3. A stored id that is no longer among the candidates
        // gives FindIndex -1, which plus one falls back to "none".
        var secondPicker = new Picker
        {
            ItemsSource = new[] { T("allowance_second_none") }
                .Concat(secondCandidates.Select(m => m.DisplayName)).ToList(),
            SelectedIndex = preselectedSecond is { } secondId
                ? Math.Max(0, secondCandidates.FindIndex(m => m.UserId == secondId) + 1) : 0
        };

        // No recorded instalment yet (the start date has never moved) unlocks a chance to put the
        // very first one on a different day — anything sensible.
        var notBookedYet = existing == null ||
            (existing.NextDate is { } recorded && recorded.Date == existing.StartDate.Date);

        // The amount is shown in the localized format, but at save time a comma is swapped for a
        // dot and the text is parsed with the invariant culture, so "12,50" becomes 12.50.
        var amount = new InputField
        {
            Label = $"{T("amount")} ({group.Currency})",
            Text = existing?.Amount.ToString("0.00", _loc.Culture) ?? string.Empty,
            Placeholder = "0,00", Keyboard = Keyboard.Numeric, MaxLength = 12, Icon = "\uE204"
        };
        var repeat = RepeatPicker(RepeatChoicesPocket, existing?.Frequency ?? "weekly", existing?.Interval ?? 1);
        // The start date is shown as a local calendar day. It is only sent back when the
        // first-date picker is part of the form.
        var startPicker = new DatePicker { Date = (existing?.StartDate ?? DateTime.Today).ToLocalTime().Date, Format = "d MMM yyyy" };
        var (endRow, endBox) = CheckRow(T("rec_until"), existing?.EndDate != null);
        // Without a stored end date the picker starts a year ahead and stays hidden until the
        // checkbox is ticked.
        var endPicker = new DatePicker
        {
            Date = (existing?.EndDate ?? DateTime.Today.AddMonths(12)).ToLocalTime().Date,
            Format = "d MMM yyyy", IsVisible = existing?.EndDate != null
        };
        endBox.CheckedChanged += (_, _) => endPicker.IsVisible = endBox.IsChecked;
        var note = new InputField
        {
            Label = T("notes_optional"), Text = existing?.Note ?? string.Empty,
            Placeholder = T("allowance_note_placeholder"), MaxLength = 200
        };
        // The error label stays hidden until a save attempt fails, and each new attempt hides it
        // first.
        var error = new Label { FontSize = 12, TextColor = Brand.Danger, IsVisible = false };

        var body = new VerticalStackLayout { Spacing = 12 };
        body.Add(FieldLabel(T("allowance_for"))); body.Add(WrapInput(childPicker));
        body.Add(FieldLabel(T("allowance_given_by"))); body.Add(WrapInput(giverPicker));
        body.Add(FieldLabel(T("allowance_second_giver"))); body.Add(WrapInput(secondPicker));
        body.Add(amount);
        body.Add(FieldLabel(T("repeat"))); body.Add(WrapInput(repeat));
        // When an instalment has already been booked the start-date picker is left out, and the
        // save request resends the existing StartDate unchanged.
        if (notBookedYet)
        {
            body.Add(FieldLabel(T("rec_first_date"))); body.Add(WrapInput(startPicker));
            body.Add(SmallHint(T("rec_start_any")));
        }
        body.Add(endRow); body.Add(WrapInput(endPicker));
        body.Add(note);
        body.Add(error);
        body.Add(SmallHint(T("allowance_dialog_hint")));

        // Both locals are set by the save callback and read only after the dialog has closed.
        var saved = false;
        string? limitCode = null;
        // Position 0 is the main giver and position 1 the chosen second one, if any.
        List<Guid> GiverPicks(Picker picker, List<GroupMemberDto> candidates) => picker.SelectedIndex > 0
            ? [givers[giverPicker.SelectedIndex].UserId, candidates[picker.SelectedIndex - 1].UserId]
            : [givers[giverPicker.SelectedIndex].UserId];
        var page = new DialogPage(
            editing ? string.Format(T("allowance_change"), existing!.ChildName) : T("allowance_new"),
            group.Name, DialogKind.None, body,
            [
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("save", editing ? T("save_changes") : T("rec_set_up"), DialogButtonRole.Primary,
                    async () =>
                    {
                        error.IsVisible = false;
                        // An empty, unparseable, zero or negative amount returns false, which
                        // keeps the dialog open with the message shown.
                        if (string.IsNullOrWhiteSpace(amount.Text) ||
                            !decimal.TryParse(amount.Text.Replace(",", "."), System.Globalization.NumberStyles.Number,
                                System.Globalization.CultureInfo.InvariantCulture, out var parsedAmount) || parsedAmount <= 0)
                        { error.Text = T("enter_valid_amount"); error.IsVisible = true; return false; }
                        if (repeat.SelectedIndex < 0 || repeat.SelectedIndex >= RepeatChoicesPocket.Length)
                        { error.Text = T("err_generic"); error.IsVisible = true; return false; }
                        var (_, frequency, interval) = RepeatChoicesPocket[repeat.SelectedIndex];
                        // An unselected child is sent as Guid.Empty. GiverUserIds puts the main
                        // giver first and appends secondCandidates[index - 1] when the second
                        // picker is past "none". A ticked end date is sent as the last second of
                        // that day, so 31 Mar becomes 31 Mar 23:59:59. The existing Id makes this
                        // an update; null creates a new allowance.
                        var (ok, savedAllowance, limits) = await _api.SaveAllowanceAsync(group.Id,
                            new CreateAllowanceRequest(ChildUserId: childPicker.SelectedIndex >= 0 ? children[childPicker.SelectedIndex].UserId : Guid.Empty,
                                Amount: parsedAmount, StartDate: notBookedYet ? startPicker.Date ?? DateTime.Today : existing!.StartDate,
                                GivenByUserId: givers[giverPicker.SelectedIndex].UserId,
                                GiverUserIds: GiverPicks(secondPicker, secondCandidates),
                                Frequency: frequency, Interval: interval,
                                EndDate: endBox.IsChecked ? endPicker.Date?.AddDays(1).AddSeconds(-1) : null,
                                Note: string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim()),
                            editing ? existing!.Id : null);
                        if (!ok)
                        {
                            // A plan-limit refusal closes the form by returning true, leaves saved
                            // false, and keeps the limit code for the notice shown afterwards.
                            if (limits != null) { limitCode = limits.Code; return true; }
                            error.Text = T("err_generic"); error.IsVisible = true; return false;
                        }
                        saved = true;
                        return true;
                    })
            ], closeOnBackdrop: true, maxWidth: 480);
        FocusOnAppear(page, amount);
        var result = await _dialogs.ShowAsync(page);
        // The limit notice opens only after the form has closed, so it is never stacked over it.
        if (limitCode != null) await PlanLimits.ShowLimitAsync(_dialogs, _loc, limitCode, group.Id.ToString());
        // Only a pressed save whose API call succeeded counts as a change; cancel, backdrop and
        // limit refusals give false.
        return result == "save" && saved;
    }

    public async Task<bool> InviteMemberAsync(Guid groupId, string groupName, string inviteCode, string? email = null)
    {
        // Filled by the send callback. Once the dialog closes, a non-null value marks a successful
        // invite.
        InviteMemberResponse? response = null;
        var emailField = new InputField { Text = email ?? string.Empty, Label = T("email"),
            Placeholder = T("email_placeholder_other"), Keyboard = Keyboard.Email, Icon = "\uE113" };

        var body = new VerticalStackLayout { Spacing = 16 };
        body.Add(emailField);
        body.Add(new Label { Text = T("invite_or_share_code"), FontSize = 13, TextColor = Brand.TextSecondary });
        body.Add(CopyRow(inviteCode, false));
        body.Add(InviteShareRow(groupName, inviteCode));

        var page = new DialogPage(T("invite_member"), string.Format(T("invite_member_hint"), groupName), DialogKind.None, body,
            [
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("send", T("send_invite"), DialogButtonRole.Primary,
                    async () =>
                    {
                        (response, var error) = await _api.InviteMemberAsync(groupId,
                            new InviteMemberRequest(emailField.Text.Trim()));
                        // On failure the message appears as an alert over the still-open dialog,
                        // and returning false keeps it open for another try.
                        if (response == null) { await Toast(string.Empty, error); return false; }
                        return true;
                    })
            ], closeOnBackdrop: true, maxWidth: 480);
        // Pressing return in the email field activates the send button exactly as tapping it
        // would.
        emailField.ReturnCommand = new Command(async () => _ = await _dialogs.ActivateAsync("send"));
        FocusOnAppear(page, emailField);
        var choice = await _dialogs.ShowAsync(page);
        // Cancel, backdrop dismissal, or a dialog closed without a successful send all end here
        // with false.
        if (choice != "send" || response == null) return false;

        // The invite code is offered for manual sharing only when the email could not be
        // delivered.
        var emailFailed = !response.EmailSent;
        var resultBody = new VerticalStackLayout { Spacing = 12 };
        if (!string.IsNullOrWhiteSpace(response.InviteUrl))
        {
            resultBody.Add(new Label { Text = T("invite_link"), FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.DeepTeal });
            resultBody.Add(CopyRow(response.InviteUrl, false));
        }
        if (emailFailed)
        {
            resultBody.Add(new Label { Text = T("invite_code"), FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.DeepTeal });
            // When the response carries no code, the code the caller passed in is shown instead.
            resultBody.Add(CopyRow(response.InviteCode ?? inviteCode, false));
            if (!string.IsNullOrWhiteSpace(response.EmailError))
                resultBody.Add(new Label { Text = response.EmailError, FontSize = 12, TextColor = Brand.TextSecondary });
        }

        string title; string sub; DialogKind kind;
        if (emailFailed)
        {
            // Email failed but member added gives a Warning; email failed and nobody added gives
            // an Error.
            title = response.MemberAdded ? T("member_added") : T("invite_email_failed_title");
            sub = response.MemberAdded ? T("member_added_email_failed") : T("invite_email_failed_body");
            kind = response.MemberAdded ? DialogKind.Warning : DialogKind.Error;
        }
        else
        {
            // A delivered email always gives Success, and the server's message is used as the
            // subtitle.
            title = response.MemberAdded ? T("member_added") : T("invite_sent");
            sub = response.Message;
            kind = DialogKind.Success;
        }
        // The body is passed only when it has at least one row, otherwise null, so a sent invite
        // without a link shows just the title and subtitle.
        var resultPage = new DialogPage(title, sub, kind, resultBody.Children.Count > 0 ? resultBody : null,
            [new DialogButton("ok", T("done"), DialogButtonRole.Primary)],
            closeOnBackdrop: true, maxWidth: 480);
        _ = await _dialogs.ShowAsync(resultPage);
        // A successful send returns true even when the email itself failed.
        return true;
    }

    // A short notice over the open dialog; without a message the generic error text is shown.
    private Task Toast(string title, string? message) => _dialogs.AlertAsync(title, message ?? T("error_generic"), DialogKind.Error);
}
