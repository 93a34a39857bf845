/*
 * Builds the group dialogs for participant payment details, claim invites and claim confirmation,
 * plus an overview of recurring series, allowances and shared accounts. Each dialog is put
 * together from small view helpers such as labels, hints, check rows and list rows, and talks to
 * the server through the shared _api and _dialogs objects. Button callbacks check the input and
 * send the request; when the request returns null, they show _api.LastError on the field and
 * return false. RecurringAsync reloads the overview on each pass and routes the chosen row or
 * button key to a sub-dialog. It keeps a running outcome until the user closes the overview or
 * picks a new recurring cost.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// Result of RecurringAsync: None if no sub-dialog reported a change, Changed once any did, and
/// NewCost when the user chose to add a recurring cost, which ends the overview at once so the
/// caller can handle it.
/// </summary>
public enum RecurringOutcome { None, Changed, NewCost }

public partial class AppDialogs
{
    /// <summary>
    /// Returns true only when the dialog ended through the save or remove button, so a caller can
    /// reload the participant only when details may have changed.
    /// </summary>
    public async Task<bool> ParticipantPaymentDetailsAsync(Guid groupId, GroupMemberDto participant,
        string? currentIban, string? currentHolder)
    {
        var ibanField = new InputField
        {
            Label = T("iban"), Text = currentIban ?? string.Empty,
            Placeholder = "BE68 5390 0754 7034", Icon = "\uE056", MaxLength = 42,
        };
        var holderField = new InputField
        {
            Label = T("iban_holder"), Text = currentHolder ?? participant.DisplayName,
            HelpText = T("participant_iban_holder_hint"), MaxLength = 70,
        };
        var body = new VerticalStackLayout { Spacing = 16 };
        body.Add(ibanField); body.Add(holderField);
        body.Add(SmallHint(string.Format(T("participant_iban_hint"), participant.DisplayName)));

        // Cancel is always offered; remove is added only when the participant already has an IBAN.
        var buttons = new List<DialogButton> { new("cancel", T("cancel"), DialogButtonRole.Tertiary) };
        if (participant.HasIban)
            buttons.Add(new DialogButton("remove", T("remove_payment_details"), DialogButtonRole.Danger,
                async () =>
                {
                    // Removing sends the same PUT as saving, with both IBAN and holder set to
                    // null.
                    var removed = await _api.PutAsync<ManagedPaymentDetailsRequest,
                        GroupMemberDto>($"groups/{groupId}/participants/{participant.UserId}/payment-details",
                        new ManagedPaymentDetailsRequest(null, null));
                    if (removed != null) return true;
                    ibanField.ErrorText = _api.LastError ?? T("error_generic"); return false;
                }));
        buttons.Add(new DialogButton("save", T("save_payment_details"), DialogButtonRole.Primary, async () =>
        {
            // The error from an earlier failed attempt is cleared before the new input is checked.
            ibanField.ErrorText = string.Empty;
            var iban = Core.Utilities.IbanValidator.Normalize(ibanField.Text);
            // Validation runs only on a non-empty normalized IBAN, so an empty field passes and is
            // sent as an empty string rather than rejected.
            if (iban.Length > 0 && !Core.Utilities.IbanValidator.IsValid(iban))
            { ibanField.ErrorText = T("iban_invalid"); return false; }
            var result = await _api.PutAsync<ManagedPaymentDetailsRequest, GroupMemberDto>(
                $"groups/{groupId}/participants/{participant.UserId}/payment-details",
                new ManagedPaymentDetailsRequest(iban, holderField.Text?.Trim()));
            if (result != null) return true;
            ibanField.ErrorText = _api.LastError ?? T("error_generic"); return false;
        }));

        var page = new DialogPage(string.Format(T("participant_payment_title"), participant.DisplayName),
            null, DialogKind.None, body, buttons, maxWidth: 520);
        FocusOnAppear(page, ibanField);
        var choice = await _dialogs.ShowAsync(page);
        // The dialog result is the key of the button that ended it; any key other than save or
        // remove counts as no change.
        return choice is "save" or "remove";
    }

    public async Task<bool> ParticipantClaimInviteAsync(Guid groupId, GroupMemberDto participant,
        string? groupName = null)
    {
        // Set by the send callback and read after the dialog closes; it stays null unless the POST
        // succeeded.
        ClaimInviteResponse? response = null;
        var emailField = new InputField
        {
            Label = T("email_optional"), Text = participant.ContactEmail ?? string.Empty,
            Placeholder = T("email_placeholder_other"), Keyboard = Keyboard.Email,
            Icon = "\uE113", HelpText = T("participant_claim_email_hint"),
        };
        var page = new DialogPage(string.Format(T("participant_claim_title"), participant.DisplayName),
            string.Format(T("participant_claim_hint"), participant.DisplayName), DialogKind.None, emailField,
            new[] { new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("send", T("participant_claim_send"), DialogButtonRole.Primary, async () =>
                {
                    emailField.ErrorText = string.Empty;
                    var email = emailField.Text?.Trim();
                    // Email is optional: an empty value skips the format check and is sent as
                    // null, while a non-empty invalid one stops the send with an error on the
                    // field.
                    if (!string.IsNullOrEmpty(email) && !Core.Utilities.EmailAddressRules.IsValid(email))
                    { emailField.ErrorText = T("email_invalid"); return false; }
                    response = await _api.PostAsync<ClaimInviteRequest, ClaimInviteResponse>(
                        $"groups/{groupId}/participants/{participant.UserId}/claim-invite",
                        new ClaimInviteRequest(string.IsNullOrEmpty(email) ? null : email));
                    if (response != null) return true;
                    emailField.ErrorText = _api.LastError ?? T("error_generic"); return false;
                }) }, maxWidth: 520);
        FocusOnAppear(page, emailField);
        // Ending the dialog any other way than a successful send returns false without showing the
        // result dialog.
        if (await _dialogs.ShowAsync(page) != "send" || response == null) return false;

        var result = new VerticalStackLayout { Spacing = 12 };
        result.Add(FieldLabel(T("invite_code"))); result.Add(CopyRow(response.ClaimCode, true));
        result.Add(FieldLabel(T("invite_link"))); result.Add(CopyRow(response.InviteUrl));
        result.Add(SmallHint(string.Format(T("share_claim_title"), participant.DisplayName)));
        // The share link is built per channel from the claim code and the current UI language, and
        // the share text includes the group name or an empty string when none was passed.
        result.Add(ShareRow("invite",
            string.Format(T("share_claim_text"), participant.DisplayName, groupName ?? string.Empty),
            channel => ShareHelper.InviteUrl(response.ClaimCode, _loc.CurrentLanguage, channel)));
        // A server-reported email error is shown as an extra hint under the share options.
        if (!string.IsNullOrWhiteSpace(response.EmailError))
            result.Add(SmallHint(response.EmailError));
        // The kind, title and body switch together on EmailSent, so the user sees either a sent
        // confirmation or a prompt to share the code themselves.
        var resultKind = response.EmailSent ? DialogKind.Success : DialogKind.Info;
        var title = response.EmailSent ? T("invite_sent") : T("participant_claim_share_title");
        var body = response.EmailSent
            ? string.Format(T("participant_claim_sent_body"), participant.DisplayName)
            : string.Format(T("participant_claim_share_body"), participant.DisplayName);
        await _dialogs.ShowAsync(new DialogPage(title, body, resultKind, result,
            new[] { new DialogButton("ok", T("done"), DialogButtonRole.Primary) }, maxWidth: 520));
        // Returns true once an invite was created, even when no email was sent.
        return true;
    }

    /// <summary>Confirms taking over a participant slot.</summary>
    private async Task<bool> ConfirmClaimAsync(InvitePreviewDto preview)
    {
        // Only a positive balance gets a "+" prefix here; for example 12.5 shows as "+" followed
        // by the formatted amount, while zero and negative values are left to FormatMoney.
        var details = DetailsView.Create(
            (T("group_name"), preview.GroupName),
            (T("expenses"), preview.ExpenseCount.ToString()),
            (T("payments"), preview.PaymentCount.ToString()),
            (T("balance"), (preview.Balance > 0 ? "+" : string.Empty)
                + _loc.FormatMoney(preview.Balance, preview.Currency)));
        return await _dialogs.ConfirmAsync(
            string.Format(T("claim_confirm_title"), preview.ParticipantName),
            string.Format(T("claim_confirm_body"), preview.ParticipantName, preview.GroupName),
            T("claim_confirm_cta"), null, false, details);
    }

    private static Label FieldLabel(string text) => new()
    {
        Text = text, FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.DeepTeal,
    };

    private static Label SmallHint(string text) => new()
    {
        Text = text, FontSize = 12, TextColor = Brand.TextSecondary,
    };

    /// <summary>Checkbox with a tappable label; returns the row view and the box.</summary>
    private static (View row, CheckBox box) CheckRow(string text, bool isChecked)
    {
        var box = new CheckBox { IsChecked = isChecked, VerticalOptions = LayoutOptions.Center };
        var label = new Label
        {
            Text = text, FontSize = 14, VerticalOptions = LayoutOptions.Center,
            TextColor = Brand.Charcoal,
        };
        var tap = new TapGestureRecognizer();
        // Tapping the label flips the checkbox, so the whole text acts as a hit target.
        tap.Tapped += (_, _) => box.IsChecked = !box.IsChecked;
        label.GestureRecognizers.Add(tap);
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(box, 0); grid.Add(label, 1);
        // The box is returned next to the row so the caller can read IsChecked when the dialog
        // closes.
        return (grid, box);
    }
    // ---- Recurring / allowance overview ----

    private string FreqText(string frequency, int interval)
    {
        // When no entry matches both frequency and interval, FirstOrDefault yields a default entry
        // whose Key is null, so the text falls back to the monthly label.
        var choice = RepeatChoicesAll.FirstOrDefault(c => c.Frequency == frequency && c.Interval == interval);
        return T("freq_" + (choice.Key ?? "monthly"));
    }

    private Picker RepeatPicker((string Key, string Frequency, int Interval)[] choices,
        string frequency, int interval)
    {
        var picker = new Picker { ItemsSource = choices.Select(c => T("freq_" + c.Key)).ToList() };
        // FindIndex gives -1 for an unknown combination and Math.Max turns it into 0, so the first
        // choice is preselected instead of leaving the picker empty.
        picker.SelectedIndex = Math.Max(0, Array.FindIndex(choices, c =>
            c.Frequency == frequency && c.Interval == interval));
        SemanticProperties.SetDescription(picker, T("repeat"));
        return picker;
    }

    private string SeriesStatus(RecurringSeriesDto s)
    {
        // Order matters: an inactive series always shows as stopped, and limit_expenses is checked
        // before IsPaused, so that reason wins even on a paused series.
        if (!s.IsActive) return T("rec_stopped");
        if (s.PauseReason == "limit_expenses") return T("rec_waiting_limit");
        if (s.IsPaused) return s.PauseReason switch
        {
            "member_left" => T("rec_paused_member_left"),
            "archived" => T("rec_paused_archived"),
            _ => T("rec_paused"),
        };
        // An active, running series shows its next date, or nothing when the server sent none.
        return s.NextDate is { } d ? string.Format(T("rec_next_on"), _loc.FormatDate(d)) : string.Empty;
    }

    private static View ListRow(string icon, string title, string subtitle, string status,
        string right, Color statusColor, Func<Task> onTap)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(4, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.Add(new Label
        {
            Text = icon, FontFamily = "Lucide", FontSize = 18, TextColor = Brand.DeepTeal,
            VerticalOptions = LayoutOptions.Center,
        }, 0, 0);
        var texts = new VerticalStackLayout { Spacing = 2 };
        texts.Add(new Label
        {
            Text = title, FontFamily = "InterMedium", FontSize = 15, TextColor = Brand.Charcoal,
            LineBreakMode = LineBreakMode.TailTruncation,
        });
        // Empty subtitle or status lines are left out so the row does not keep blank space.
        if (subtitle.Length > 0) texts.Add(new Label
        { Text = subtitle, FontSize = 12, TextColor = Brand.TextSecondary });
        if (status.Length > 0) texts.Add(new Label
        { Text = status, FontSize = 12, TextColor = statusColor });
        grid.Add(texts, 1, 0);
        grid.Add(new Label
        {
            Text = right, FontFamily = "InterMedium", FontSize = 15, TextColor = Brand.Charcoal,
            VerticalOptions = LayoutOptions.Center,
        }, 2, 0);
        var tap = new TapGestureRecognizer();
        // The whole row is the tap target; the handler awaits onTap, which in RecurringAsync
        // closes the overview with the row's key.
        tap.Tapped += async (_, _) => await onTap();
        grid.GestureRecognizers.Add(tap);
        // Screen readers get the title and the right-hand value, for example the amount, in one
        // description.
        SemanticProperties.SetDescription(grid, title + ", " + right);
        return grid;
    }

    private static Label SectionTitle(string text) => new()
    {
        Text = text, FontFamily = "InterSemiBold", FontSize = 16,
        TextColor = Brand.DeepTeal, Margin = new Thickness(0, 6, 0, 0),
    };

    public async Task<RecurringOutcome> RecurringAsync(GroupDetailDto group, Guid meId)
    {
        // Only Owner and Admin roles count as admins; they see the allowance section even when it
        // is empty and get the allowance and shared options.
        var isAdmin = group.CurrentUserRole is "Owner" or "Admin";
        // Declared outside the loop because the branch conditions below assign them inside the
        // lookup; each is reset after its action.
        RecurringSeriesDto? series = null;
        AllowanceDto? allowance = null;
        var outcome = RecurringOutcome.None;

        while (true)
        {
            // The overview is fetched again on every pass so that lists, statuses and limits
            // reflect what the last sub-dialog changed.
            var data = await _api.GetAsync<RecurringOverviewDto>($"groups/{group.Id}/recurring");
            // On a failed fetch the error is shown and the outcome gathered so far is returned.
            if (data == null) { await _dialogs.ErrorAsync(_api.LastError); return outcome; }

            // Rows are built before the page exists, so their tap callbacks capture this variable
            // and use ?. ; by the time a row can be tapped the page has been assigned.
            DialogPage? page = null;
            var body = new VerticalStackLayout { Spacing = 4 };
            body.Add(SectionTitle(T("rec_title")));
            if (data.Series.Count == 0) body.Add(SmallHint(T("rec_empty")));
            foreach (var s in data.Series)
            {
                // A series without a description is titled with the payer-to-recipient line.
                var title = s.Description.Length > 0 ? s.Description
                    : string.Format(T("rec_transfer_line"), s.PaidByName, s.ToName);
                var who = s.Kind == "transfer"
                    ? string.Format(T("rec_transfer_line"), s.PaidByName, s.ToName)
                    : string.Format(T("paid_by_person"), s.PaidByName);
                var sub = who + " · " + FreqText(s.Frequency, s.Interval) + (s.EndDate is { } end
                    ? " · " + string.Format(T("rec_until_date"), _loc.FormatDate(end)) : string.Empty);
                var id = s.Id;
                // The status is shown in the danger color when the series is paused or has any
                // pause reason, which includes limit_expenses on a series that is not marked
                // paused.
                body.Add(ListRow(s.Kind == "transfer" ? "\uE04D" : "\uE149", title, sub,
                    SeriesStatus(s), _loc.FormatMoney(s.Amount, group.Currency),
                    s.IsPaused || s.PauseReason != null ? Brand.Danger : Brand.TextSecondary,
                    () => page?.CloseAsync("s:" + id) ?? Task.CompletedTask));
            }
            // Free-plan usage is shown only when the group is not unlimited.
            if (!data.Limits.Unlimited)
                body.Add(SmallHint(PlanLimits.FreeUsageText(_loc, data.Limits.ActiveSeries, data.Limits.MaxFreeSeries)));

            // Allowances: admins manage them, members see what they receive.
            if (isAdmin || data.Allowances.Count > 0)
            {
                body.Add(SectionTitle(T("allowance_title")));
                if (data.Allowances.Count == 0)
                    body.Add(SmallHint(T("allowance_empty_credit")));
                foreach (var a in data.Allowances)
                {
                    var sub = $"{_loc.FormatMoney(a.Amount, group.Currency)} · {FreqText(a.Frequency, a.Interval)} · {string.Format(T("allowance_from"), a.GivenByName)}";
                    var status = a.IsActive
                        ? (a.IsPaused ? T("rec_paused")
                            : (a.NextDate is { } next ? string.Format(T("rec_next_on"), _loc.FormatDate(next)) : string.Empty))
                        : T("rec_stopped");
                    var id = a.Id;
                    // The right column shows the allowance's credit balance, formatted in the
                    // group currency through CreditText.
                    body.Add(ListRow("\uE204", a.ChildName, sub, status,
                        CreditText(a.Balance, v => _loc.FormatMoney(v, group.Currency)),
                        a.IsPaused ? Brand.Danger : Brand.TextSecondary,
                        () => page?.CloseAsync("a:" + id) ?? Task.CompletedTask));
                }
                // Allowance usage is shown only to admins on a limited plan.
                if (isAdmin && !data.Limits.Unlimited)
                    body.Add(SmallHint(PlanLimits.FreeUsageText(_loc, data.Limits.ActiveAllowances, data.Limits.MaxFreeAllowances)));
                body.Add(SmallHint(T("allowance_hint_credit")));
            }

            body.Add(SectionTitle(T("shared_title")));
            if (data.SharedAccounts.Count == 0)
                body.Add(SmallHint(T("shared_empty")));
            foreach (var w in data.SharedAccounts)
            {
                // The shared-account key carries the user id, which is parsed back into a Guid
                // below.
                var userId = w.UserId;
                body.Add(ListRow("\uE056", w.Name,
                    string.Format(T("wallet_in_out"), _loc.FormatMoney(w.Received, group.Currency),
                        _loc.FormatMoney(w.Spent, group.Currency)), string.Empty,
                    string.Format(T("shared_balance"), _loc.FormatMoney(w.Balance, group.Currency)),
                    Brand.TextSecondary,
                    () => page?.CloseAsync("w:" + userId) ?? Task.CompletedTask));
            }

            body.Add(SmallHint(T("rec_hint")));
            var buttons = new List<DialogButton> { new("close", T("done"), DialogButtonRole.Tertiary) };
            // Archived groups get only the done button, so no new recurring item can be started
            // from here.
            if (!group.IsArchived) buttons.Add(new DialogButton("new", T("rec_new"), DialogButtonRole.Primary));
            page = new DialogPage(T("rec_section_title"), T("rec_section_hint"), DialogKind.None,
                body: body, buttons: buttons, maxWidth: 560);
            var key = await _dialogs.ShowAsync(page);
            // A null key means the dialog was dismissed without a button; both null and close end
            // the loop with the current outcome.
            if (key is null or "close") return outcome;
            var changed = false;

            if (key == "new")
            {
                var choice = await NewRecurringChoiceAsync(group, data, isAdmin);
                // Returns NewCost at once, replacing a Changed outcome from earlier passes.
                if (choice == "cost") return RecurringOutcome.NewCost;
                // A null choice, from cancelling or from a plan limit, matches no branch and
                // leaves changed false, so the loop simply reloads.
                if (choice == "transfer") changed = await TransferFormAsync(group, meId);
                else if (choice == "allowance") changed = await AllowanceFormAsync(group, null, meId);
                else if (choice == "shared") changed = await SharedAccountsAsync(group);
            }
            else if (key.StartsWith("s:")
                && (series = data.Series.FirstOrDefault(x => "s:" + x.Id == key)) != null)
            {
                changed = await SeriesActionAsync(group, series);
                series = null;
            }
            else if (key.StartsWith("a:")
                && (allowance = data.Allowances.FirstOrDefault(x => "a:" + x.Id == key)) != null)
            {
                changed = await AllowanceActionAsync(group, allowance, meId);
                allowance = null;
            }
            else if (key.StartsWith("w:") && Guid.TryParse(key[2..], out var walletUser))
            {
                // If the account disappeared from the list, the wallet dialog opens with an empty
                // name.
                var name = data.SharedAccounts.FirstOrDefault(w => w.UserId == walletUser)?.Name ?? string.Empty;
                changed = await WalletAsync(group, walletUser, name);
            }
            else continue;
            // The outcome only moves to Changed and is never reset, so one change in any pass is
            // reported at the end.
            if (changed) outcome = RecurringOutcome.Changed;
        }
    }

    /// <summary>Offers the new-recurring options and shows the plan limit when the chosen
    /// option is not available.</summary>
    private async Task<string?> NewRecurringChoiceAsync(GroupDetailDto group,
        RecurringOverviewDto data, bool isAdmin)
    {
        // Cost and transfer are offered to everyone; admins also get allowance and shared
        // accounts.
        var options = new List<DialogOption>
        {
            new("cost", T("rec_new_cost"), "\uE149"),
            new("transfer", T("rec_new_transfer"), "\uE04D"),
        };
        if (isAdmin)
        {
            options.Add(new DialogOption("allowance", T("allowance_new"), "\uE204"));
            options.Add(new DialogOption("shared", T("shared_title"), "\uE056", Description: T("shared_choose")));
        }
        var choice = await _dialogs.ChooseAsync(T("rec_new"), options);
        // The or-pattern binds tighter than &&, so this reads as: choice is cost or transfer, and
        // the plan cannot add another series.
        if (choice is "cost" or "transfer" && !data.Limits.CanAddSeries)
        {
            await PlanLimits.ShowLimitAsync(_dialogs, _loc, "limit_recurring", group.Id.ToString());
            // Returning null after the limit dialog makes the caller treat the choice as
            // cancelled.
            return null;
        }
        // Allowances have their own limit; the shared option has no limit check and is passed
        // straight through.
        if (choice == "allowance" && !data.Limits.CanAddAllowance)
        {
            await PlanLimits.ShowLimitAsync(_dialogs, _loc, "limit_allowances", group.Id.ToString());
            return null;
        }
        return choice;
    }

    /// <summary>Standard handling for a failed recurring/allowance request.</summary>
    private async Task<bool> HandleRecurringErrorAsync(GroupDetailDto group)
    {
        // Plan-limit error codes open the upgrade-style limit dialog with the group id; any other
        // failure shows the plain error message.
        if (PlanLimits.IsLimitCode(_api.LastErrorCode))
            await PlanLimits.ShowLimitAsync(_dialogs, _loc, _api.LastErrorCode, group.Id.ToString());
        else await _dialogs.ErrorAsync(_api.LastError);
        // Always returns false, matching the changed flag of an action that failed.
        return false;
    }
}
