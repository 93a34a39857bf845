using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Enums;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Converters;
using PrivaVio.MAUI.Services;
using QRCoder;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs
{
    private sealed partial class ActivityEditor
    {
        internal async Task<bool> SaveAsync()
        {
            // Errors are cleared first so a retry after a failed save does not show stale
            // messages.
            nameField.ErrorText = string.Empty;
            participantsError.IsVisible = false;
            if (string.IsNullOrWhiteSpace(nameField.Text))
            {
                nameField.ErrorText = owner.T("field_required");
                return false;
            }

            // Participants are taken in checkbox order; an activity without at least one
            // participant is never sent.
            var participantIds = boxes.Where(b => b.Item2.IsChecked).Select(b => b.Item1.UserId).ToList();
            if (participantIds.Count == 0)
            {
                participantsError.Text = owner.T("participants_required");
                participantsError.IsVisible = true;
                return false;
            }

            var request = new SaveActivityRequest(
                nameField.Text.Trim(),
                dateBox.IsChecked ? AsUtcDate(datePicker.Date ?? DateTime.Today) : (DateTime?)null,
                string.IsNullOrWhiteSpace(notes.Text) ? null : notes.Text.Trim(),
                participantIds);

            // With no existing activity a new one is created by POST; otherwise the existing one
            // is replaced by PUT at its id.
            saved = existing == null
                ? await owner._api.PostAsync<SaveActivityRequest, ActivityDto>($"groups/{groupId}/activities", request)
                : await owner._api.PutAsync<SaveActivityRequest, ActivityDto>($"groups/{groupId}/activities/{existing.Id}", request);

            // The API returns null on failure, and its error is shown under the name field because
            // that is the dialog's only field error.
            if (saved == null)
            {
                nameField.ErrorText = owner._api.LastError ?? owner.T("error_generic");
                return false;
            }
            return true;
        }
    }

    private sealed class ParticipantCreator
    {
        public ParticipantForm form;
        public AppDialogs owner;
        public Guid groupId;
        public GroupMemberDto added;
        public string inviteInstead;

        internal async Task<bool> SubmitAsync()
        {
            if (!form.Validate())
                return false;

            var request = new CreateManagedParticipantRequest(form.Name, form.Email, form.Language, form.Note, form.Consent, null, false);
            added = await owner._api.PostAsync<CreateManagedParticipantRequest, GroupMemberDto>($"groups/{groupId}/participants", request);
            if (added != null)
                return true;

            switch (owner._api.LastErrorCode)
            {
                case "account_exists":
                    var choice = await owner._dialogs.ChooseAsync(
                        owner.T("participant_has_account_title"),
                        new[]
                        {
                            new DialogOption("invite", owner.T("invite_member"), "\uE1A2", false, owner.T("participant_invite_instead_hint")),
                            new DialogOption("anyway", owner.T("participant_add_anyway"), "\uE19F", false, owner.T("participant_add_anyway_hint")),
                        },
                        owner.T("participant_has_account_body"));
                    // Choosing invite adds nobody; it returns true with added left null and
                    // inviteInstead set to the entered email, so the caller must check
                    // inviteInstead before using added.
                    if (choice == "invite")
                    {
                        inviteInstead = form.Email;
                        return true;
                    }
                    // Any answer other than the two offered options, including a dismissed dialog,
                    // leaves the form open without retrying.
                    if (choice != "anyway")
                        return false;

                    // Retries the same request with only IgnoreExistingAccount switched on, so
                    // every form value is sent unchanged the second time.
                    added = await owner._api.PostAsync<CreateManagedParticipantRequest, GroupMemberDto>(
                        $"groups/{groupId}/participants", request with { IgnoreExistingAccount = true });
                    if (added != null)
                        return true;
                    form.ShowError(owner._api.LastError);
                    return false;
                // The server requires consent for this participant, so the error is shown on the
                // consent control instead of the general error line.
                case "consent_required":
                    form.ShowConsentError();
                    return false;
                case "limit_members":
                    // The limit text is followed by a note that settling stays free.
                    form.ShowError(PlanLimits.LimitText(owner._loc, "limit_members") + " " + owner.T("settle_always_free"));
                    return false;
                default:
                    form.ShowError(owner._api.LastError);
                    return false;
            }
        }
    }

    private sealed class TapForwarder
    {
        public Func<Task> onTap;

        /// <summary>
        /// async void is needed to match the event handler signature; an exception from onTap is
        /// not returned to any caller.
        /// </summary>
        internal async void OnTapped(object _, TappedEventArgs e) => await onTap();
    }

    private sealed class RecurringOverviewPicker
    {
        public DialogPage page;
        public RecurringOverviewDto data;
        public string key;
        public AppDialogs owner;

        /// <summary>
        /// Closing with a key returns the choice to whoever opened the page; without a page there
        /// is nothing to close.
        /// </summary>
        internal Task CloseWithAsync(string key) => page?.CloseAsync(key) ?? Task.CompletedTask;

        internal string FormatAmount(decimal amount) => owner._loc.FormatMoney(amount, data.Currency);

        /// <summary>
        /// Keys carry a prefix, s: for series, a: for allowances and w: for members, so ids of
        /// different kinds never match each other; for example a series key looks like "s:"
        /// followed by the Guid.
        /// </summary>
        internal bool IsSelectedSeries(RecurringSeriesDto s) => "s:" + s.Id.ToString() == key;

        internal bool IsSelectedAllowance(AllowanceDto a) => "a:" + a.Id.ToString() == key;
    }

    private sealed class SeriesChoice
    {
        public Guid id;
        public RecurringOverviewPicker overview;

        internal Task ChooseAsync() => overview.CloseWithAsync("s:" + id.ToString());
    }

    private sealed class AllowanceChoice
    {
        public Guid id;
        public RecurringOverviewPicker overview;

        internal Task ChooseAsync() => overview.CloseWithAsync("a:" + id.ToString());
    }

    private sealed class MemberChoice
    {
        public Guid userId;
        public RecurringOverviewPicker overview;

        internal Task ChooseAsync() => overview.CloseWithAsync("w:" + userId.ToString());
    }

    private sealed class RecurringTransferEditor
    {
        public Guid me;
        public DatePicker endPicker;
        public InputField amount;
        public Label error;
        public AppDialogs owner;
        public List<GroupMemberDto> fromList;
        public Picker fromPicker;
        public List<GroupMemberDto> toList;
        public Picker toPicker;
        public Picker repeat;
        public DatePicker startPicker;
        public CheckBox endBox;
        public InputField description;
        public GroupDetailDto group;
        public string limitCode;
        public bool created;

        /// <summary>
        /// The current user is left out of this member list.
        /// </summary>
        internal bool IsOtherMember(GroupMemberDto m) => m.UserId != me;

        internal void OnEndToggled(object sender, CheckedChangedEventArgs e) => endPicker.IsVisible = e.Value;

        internal async Task<bool> SaveAsync()
        {
            amount.ErrorText = string.Empty;
            error.IsVisible = false;
            // Only strictly positive amounts are accepted; zero and unparsable text get the same
            // message.
            if (!AmountParser.TryParse(amount.Text, out var value) || value <= 0m)
            {
                amount.ErrorText = owner.T("amount_invalid");
                return false;
            }

            // ElementAtOrDefault turns an out-of-range or -1 picker index into null instead of
            // throwing.
            var fromId = fromList.ElementAtOrDefault(fromPicker.SelectedIndex)?.UserId;
            var toId = toList.ElementAtOrDefault(toPicker.SelectedIndex)?.UserId;
            // A missing pick on either side and a transfer from a member to themselves share one
            // error message.
            if (fromId == null || toId == null || fromId == toId)
            {
                error.Text = owner.T("err_transfer_same");
                error.IsVisible = true;
                return false;
            }

            // A picker with no selection reports index -1, so it is clamped to the first repeat
            // choice.
            var choice = RepeatChoicesAll[Math.Max(0, repeat.SelectedIndex)];
            var request = new CreateRecurringRequest(
                "transfer",
                choice.Item2,
                choice.Item3,
                AsUtcDate(startPicker.Date ?? DateTime.Today),
                endBox.IsChecked ? AsUtcDate(endPicker.Date ?? DateTime.Today) : (DateTime?)null,
                null,
                fromId,
                toId,
                value,
                string.IsNullOrWhiteSpace(description.Text) ? null : description.Text.Trim());

            var response = await owner._api.PostAsync<CreateRecurringRequest, CreateRecurringResponse>($"groups/{group.Id}/recurring", request);
            if (response == null)
            {
                // A plan-limit error is reported as success with limitCode set and created left
                // false, so the dialog closes and the caller decides how to show the limit.
                if (PlanLimits.IsLimitCode(owner._api.LastErrorCode))
                {
                    limitCode = owner._api.LastErrorCode;
                    return true;
                }
                error.Text = owner._api.LastError ?? owner.T("error_generic");
                error.IsVisible = true;
                return false;
            }

            created = true;
            return true;
        }
    }

    private sealed partial class AllowanceEditor
    {
        public Guid me;
        public AppDialogs owner;
        public Guid sg;
        public DatePicker endPicker;
        public InputField amount;
        public Label error;
        public List<GroupMemberDto> children;
        public Picker childPicker;
        public List<GroupMemberDto> givers;
        public Picker giverPicker;
        public Picker secondPicker;
        public List<GroupMemberDto> secondCandidates;
        public bool notBookedYet;
        public DatePicker startPicker;
        public Picker repeat;
        public CheckBox endBox;
        public bool editing;
        public AllowanceDto existing;
        public InputField note;
        public GroupDetailDto group;
        public string limitCode;
        public bool saved;

        /// <summary>
        /// Shared accounts and the current user are excluded from the people offered.
        /// </summary>
        internal bool IsOtherPerson(GroupMemberDto m) => m.UserId != me && !m.IsSharedAccount;

        /// <summary>
        /// Members without an account are labelled so they can be told apart from members with the
        /// app.
        /// </summary>
        internal string DisplayLabel(GroupMemberDto m) =>
            m.IsManaged ? m.DisplayName + " · " + owner.T("without_app") : m.DisplayName;

        /// <summary>
        /// A member is suggested only when their id equals sg.
        /// </summary>
        internal bool IsSuggested(GroupMemberDto m) => m.UserId == sg;

        internal void OnEndToggled(object sender, CheckedChangedEventArgs ev) => endPicker.IsVisible = ev.Value;
    }
}
