/*
 * Builds the modal flows for recurring money: schedules, pocket-money allowances, member wallets
 * and shared accounts for members without the app. Each flow assembles controls into a DialogPage
 * or an option sheet, shows it through _dialogs, and sends the user's choice to _api. Every entry
 * point returns true only when the server accepted at least one change, so the caller knows
 * whether to reload. Failed schedule and allowance calls go to HandleRecurringErrorAsync, whose
 * result is returned. Other failures show _api.LastError.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.Graphics;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// The app's modal dialogs: one implementation and one look.
/// </summary>
public partial class AppDialogs
{
    /// <summary>Action sheet for a schedule: offered to the owner of an active schedule
    /// in a non-archived group.</summary>
    private async Task<bool> SeriesActionAsync(GroupDetailDto group, RecurringSeriesDto s)
    {
        // The sheet is not shown at all when the schedule cannot be changed, and false is
        // returned.
        if (!s.CanEdit || !s.IsActive || group.IsArchived) return false;
        // Pause and resume are exclusive: only the one that inverts the current state is offered.
        // Stop is the only option flagged as destructive.
        var options = new List<DialogOption> { new("change", T("rec_change"), "\uE1F9", false, null) };
        if (s.IsPaused) options.Add(new DialogOption("resume", T("rec_resume"), "\uE149", false));
        else options.Add(new DialogOption("pause", T("rec_pause"), "\uE067", false));
        options.Add(new DialogOption("stop", T("rec_stop"), "\uE1B2", true));
        // The title falls back to a generic label when the description is empty; the subtitle is
        // the schedule's status text.
        var choice = await _dialogs.ChooseAsync(s.Description.Length > 0 ? s.Description : T("rec_title"), options, SeriesStatus(s));
        switch (choice)
        {
            case "change":
                return await EditSeriesAsync(group, s);
            case "pause": case "resume":
                // The body carries only IsPaused, set to the inverse of the current state, so a
                // paused schedule resumes and an active one pauses. A null reply counts as
                // failure.
                if (await _api.PutAsync<UpdateRecurringRequest, RecurringSeriesDto>("recurring/" + s.Id,
                        new UpdateRecurringRequest(IsPaused: !s.IsPaused)) is null)
                    return await HandleRecurringErrorAsync(group);
                return true;
            case "stop":
                // Declining the confirmation returns false without calling the server.
                if (!await _dialogs.ConfirmAsync(T("rec_stop_title"), T("rec_stop_body"), T("rec_stop"), destructive: true)) return false;
                if (!await _api.DeleteAsync("recurring/" + s.Id)) return await HandleRecurringErrorAsync(group);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Editing a schedule: description, amount, frequency, start date
    /// (only while nothing has been booked yet) and end. The amount of expenses
    /// with unequal shares cannot be changed.
    /// </summary>
    private async Task<bool> EditSeriesAsync(GroupDetailDto group, RecurringSeriesDto s)
    {
        // Only expenses with unequal shares lock the amount. Income or an equal-split expense
        // stays editable.
        bool amountLocked = s.Kind == "expense" && !s.IsEqualSplit;
        var description = new InputField { Label = T("description_optional"), Text = s.Description, MaxLength = 200 };
        // The amount is shown with two decimals in the user's culture. When locked, the field is
        // disabled and the reason appears as help text.
        var amount = new InputField
        { Label = T("amount") + " (" + group.Currency + ")", Text = s.Amount.ToString("0.00", _loc.Culture),
          Keyboard = Keyboard.Numeric, MaxLength = 12, IsEnabled = !amountLocked,
          HelpText = amountLocked ? T("err_recurring_custom_split") : string.Empty };
        var repeat = RepeatPicker(RepeatChoicesAll, s.Frequency, s.Interval);
        // The end-date picker is visible only while its box is ticked. With no stored end date, it
        // defaults to today plus twelve months, e.g. 3 Mar 2025 becomes 3 Mar 2026.
        var (endRow, endBox) = CheckRow(T("rec_until"), s.EndDate is not null);
        var endPicker = new DatePicker { Date = (s.EndDate ?? DateTime.Today.AddMonths(12)).ToLocalTime().Date,
            Format = "d MMM yyyy", IsVisible = s.EndDate is not null };
        endBox.CheckedChanged += (_, e) => endPicker.IsVisible = e.Value;
        // The first date can be moved only while no occurrence has been booked. Otherwise its
        // picker is not added, and no StartDate is sent.
        bool startEditable = s.BookedCount == 0;
        var startPicker = new DatePicker { Date = s.StartDate.ToLocalTime().Date, Format = "d MMM yyyy" };
        var body = new VerticalStackLayout { Spacing = 14 };
        body.Add(description);
        body.Add(amount);
        body.Add(FieldLabel(T("repeat")));
        body.Add(WrapInput(repeat));
        if (startEditable)
        {
            body.Add(FieldLabel(T("rec_first_date")));
            body.Add(WrapInput(startPicker));
        }
        body.Add(endRow);
        body.Add(WrapInput(endPicker));
        body.Add(SmallHint(T("rec_change_hint")));
        decimal value = s.Amount;
        var page = new DialogPage(T("rec_change"), null, DialogKind.None, body,
            [new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
             new DialogButton("save", T("save_changes"), DialogButtonRole.Primary, () =>
             {
                 amount.ErrorText = string.Empty;
                 // A locked amount is never validated. Otherwise text that does not parse, or a
                 // value of zero or less, sets the error and rejects the save.
                 if (!amountLocked && (!AmountParser.TryParse(amount.Text, out value) || value <= 0))
                 { amount.ErrorText = T("amount_invalid"); return Task.FromResult(false); }
                 return Task.FromResult(true);
             })], true, true, 480);
        if (await _dialogs.ShowAsync(page) != "save") return false;
        // SelectedIndex is -1 when nothing is selected; clamping to 0 falls back to the first
        // choice, weekly.
        var choice = RepeatChoicesAll[Math.Max(0, repeat.SelectedIndex)];
        // Amount is null when locked. An unticked end box sends ClearEndDate instead of a date, so
        // the server can tell removing the end from leaving it unchanged.
        var request = new UpdateRecurringRequest(
            Description: description.Text?.Trim() ?? string.Empty,
            Amount: amountLocked ? null : value,
            Frequency: choice.Frequency,
            Interval: choice.Interval,
            EndDate: endBox.IsChecked ? AsUtcDate(endPicker.Date ?? DateTime.Today) : null,
            ClearEndDate: !endBox.IsChecked,
            StartDate: startEditable ? AsUtcDate(startPicker.Date ?? DateTime.Today) : null);
        // Interpolation builds the same path as the concatenation used for pausing.
        if (await _api.PutAsync<UpdateRecurringRequest, RecurringSeriesDto>($"recurring/{s.Id}", request) is null)
            return await HandleRecurringErrorAsync(group);
        return true;
    }

    /// <summary>Signed pocket-money balance: an advance (money taken ahead) is negative.</summary>
    private string CreditText(decimal balance, Func<decimal, string> money)
        => string.Format(T(balance < -0.005m ? "allowance_advance" : "allowance_credit"), money(Math.Abs(balance)));

    /// <summary>Picker of group members (except those who left), with an extra filter.</summary>
    private Picker MemberPicker(GroupDetailDto group, Func<GroupMemberDto, bool> filter, Guid? selected, out List<GroupMemberDto> members)
    {
        // Members with status "left" are dropped before the caller's filter runs; the out list
        // matches the picker rows index for index.
        var list = group.Members.Where(m => m.Status != "left").Where(filter).ToList();
        members = list;
        return new Picker
        {
            ItemsSource = list.Select(m => m.IsManaged ? m.DisplayName + " · " + T("without_app") : m.DisplayName).ToList(),
            SelectedIndex = Math.Max(0, list.FindIndex(m => m.UserId == selected))
        };
    }

    /// <summary>
    /// Action sheet for pocket money: anyone may open the wallet; the other
    /// actions are for whoever manages an active allowance in a non-archived group.
    /// </summary>
    private async Task<bool> AllowanceActionAsync(GroupDetailDto group, AllowanceDto a, Guid me)
    {
        // The wallet is offered to everyone. The remaining options need CanManage, an active
        // allowance and a non-archived group.
        var options = new List<DialogOption> { new("wallet", T("wallet_open"), "\uE204", false) };
        if (a.CanManage && a.IsActive && !group.IsArchived)
        {
            options.Add(new DialogOption("extra", T("allowance_extra"), "\uE141", false));
            options.Add(new DialogOption("deduction", T("allowance_deduction"), "\uE5BD", false));
            options.Add(new DialogOption("change", T("rec_change"), "\uE1F9", false));
            if (a.IsPaused) options.Add(new DialogOption("resume", T("rec_resume"), "\uE149", false));
            else options.Add(new DialogOption("pause", T("rec_pause"), "\uE067", false));
            options.Add(new DialogOption("stop", T("rec_stop"), "\uE1B2", true));
        }
        var choice = await _dialogs.ChooseAsync(a.ChildName, options,
            CreditText(a.Balance, x => _loc.FormatMoney(x, a.Currency)));
        switch (choice)
        {
            case "wallet":
                return await WalletAsync(group, a.ChildUserId, a.ChildName);
            case "extra": case "deduction":
                // The choice key itself, "extra" or "deduction", is passed on as the entry kind.
                return await AllowanceEntryFormAsync(group, a, choice);
            case "change":
                return await AllowanceFormAsync(group, a, me);
            case "pause": case "resume":
                // Same toggle as for schedules: only the inverted IsPaused is sent.
                if (await _api.PutAsync<UpdateAllowanceRequest, AllowanceDto>($"allowances/{a.Id}",
                        new UpdateAllowanceRequest(IsPaused: !a.IsPaused)) is null)
                    return await HandleRecurringErrorAsync(group);
                return true;
            case "stop":
                if (!await _dialogs.ConfirmAsync(string.Format(T("allowance_stop_title"), a.ChildName),
                        T("allowance_stop_body_credit"), T("rec_stop"), destructive: true)) return false;
                if (!await _api.DeleteAsync($"allowances/{a.Id}")) return await HandleRecurringErrorAsync(group);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A member's wallet: totals and every movement. A deletable entry can be tapped;
    /// after confirmation it is deleted and the wallet is read again.
    /// </summary>
    private async Task<bool> WalletAsync(GroupDetailDto group, Guid userId, string name)
    {
        bool changed = false;
        // Each pass fetches the wallet fresh and rebuilds the page, so a deletion is reflected on
        // the next display.
        while (true)
        {
            var wallet = await _api.GetAsync<WalletDto>($"groups/{group.Id}/wallets/{userId}");
            // A fetch error still returns changed, so deletions made in earlier passes are
            // reported to the caller.
            if (wallet is null) { await _dialogs.ErrorAsync(_api.LastError); return changed; }
            DialogPage? page = null;
            var body = new VerticalStackLayout { Spacing = 6 };
            var totals = new Grid { ColumnSpacing = 8 };
            totals.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            totals.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            totals.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            string Money(decimal x) => _loc.FormatMoney(x, wallet.Currency);
            void Total(int column, string label, string value, Color color)
            {
                var cell = new VerticalStackLayout { Spacing = 2 };
                cell.Add(new Label { Text = label, FontSize = 12, TextColor = Brand.TextSecondary });
                cell.Add(new Label { Text = value, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = color });
                Grid.SetColumn(cell, column);
                totals.Add(cell);
            }
            // Any wallet kind other than "shared_account" is shown as credit: the balance appears
            // unsigned, with an advance label when negative. A shared account shows the signed
            // balance.
            bool credit = wallet.Kind != "shared_account";
            Total(0, T(credit ? "credit_in" : "wallet_received"), Money(wallet.Received), Brand.Charcoal);
            Total(1, T(credit ? "credit_out" : "wallet_spent"), Money(wallet.Spent), Brand.Charcoal);
            Total(2, T(credit ? (wallet.Balance < -0.005m ? "credit_advance" : "credit_balance") : "wallet_balance"),
                Money(credit ? Math.Abs(wallet.Balance) : wallet.Balance),
                wallet.Balance < 0 ? Brand.Danger : Brand.DeepTeal);
            body.Add(totals);
            if (!credit && wallet.Since is DateTime since)
                body.Add(SmallHint(string.Format(T("wallet_since"), _loc.FormatDate(since))));
            if (wallet.Movements.Count == 0) body.Add(SmallHint(T("wallet_empty")));
            foreach (var m in wallet.Movements)
            {
                string title = T("mv_" + m.Kind) + (m.Description?.Length > 0 ? " · " + m.Description : string.Empty);
                // The sign is written out explicitly because the amount itself is formatted as an
                // absolute value.
                string amountText = (m.Amount < 0 ? "−" : "+") + Money(Math.Abs(m.Amount));
                // Only deletable movements with a reference id close the page with "d:" plus that
                // id; other rows do nothing when tapped.
                Func<Task> tap = m.CanDelete && m.ReferenceId is Guid reference
                    ? () => page!.CloseAsync("d:" + reference)
                    : () => Task.CompletedTask;
                body.Add(ListRow(m.Amount < 0 ? "\uE5BD" : "\uE141", title, _loc.FormatDate(m.Date), string.Empty,
                    amountText, Brand.TextSecondary, tap));
            }
            body.Add(SmallHint(wallet.Kind == "shared_account" ? T("shared_hint") : T("allowance_hint_credit")));
            page = new DialogPage(string.Format(T("wallet_title"), name.Length > 0 ? name : wallet.Name), group.Name,
                DialogKind.None, body, [new DialogButton("close", T("done"), DialogButtonRole.Primary)], true, true, 520);
            var key = await _dialogs.ShowAsync(page);
            // A dismissed dialog (null) or the Done button ends the loop. Only a row key
            // continues.
            if (key is null || !key.StartsWith("d:")) return changed;
            if (!await _dialogs.ConfirmAsync(T("wallet_remove_title"), T("wallet_remove_body"), T("wallet_remove"), destructive: true))
                continue;
            // Substring(2) strips the "d:" prefix to get the entry id. On failure the error is
            // shown and the loop still reopens the wallet.
            if (await _api.DeleteAsync("allowance-entries/" + key.Substring(2))) changed = true;
            else await _dialogs.ErrorAsync(_api.LastError);
        }
    }

    /// <summary>Shared account for participants without the app: one tick per person.</summary>
    private async Task<bool> SharedAccountsAsync(GroupDetailDto group)
    {
        // Only members without the app who have not left can hold a shared account.
        var managed = group.Members.Where(m => m.IsManaged && m.Status != "left").ToList();
        var body = new VerticalStackLayout { Spacing = 10 };
        body.Add(SmallHint(T("shared_dialog_lead")));
        var boxes = new List<(GroupMemberDto Member, Microsoft.Maui.Controls.CheckBox Box)>();
        if (managed.Count == 0) body.Add(SmallHint(T("shared_none_managed")));
        foreach (var m in managed)
        {
            var (row, box) = CheckRow(m.DisplayName, m.IsSharedAccount);
            boxes.Add((m, box));
            body.Add(row);
        }
        body.Add(SmallHint(T("shared_hint")));
        // With nobody eligible, only a Done button is shown, and it returns the "cancel" key, so
        // nothing is saved.
        var page = new DialogPage(T("shared_title"), group.Name, DialogKind.None, body,
            managed.Count == 0
                ? [new DialogButton("cancel", T("done"), DialogButtonRole.Primary)]
                : [new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary), new DialogButton("save", T("save_changes"), DialogButtonRole.Primary)],
            true, true, 480);
        if (await _dialogs.ShowAsync(page) != "save") return false;
        bool changed = false;
        // Only boxes whose tick differs from the stored flag are sent, so an untouched dialog
        // makes no calls.
        foreach (var (member, box) in boxes.Where(b => b.Member.IsSharedAccount != b.Box.IsChecked))
        {
            var result = await _api.PutAsync<SharedAccountRequest, object>(
                $"groups/{group.Id}/shared-account/{member.UserId}", new SharedAccountRequest(box.IsChecked));
            // The first failure stops the loop; changed still reports whether earlier updates went
            // through.
            if (result is null) { await _dialogs.ErrorAsync(_api.LastError); return changed; }
            changed = true;
        }
        return changed;
    }

    /// <summary>One-off top-up or deduction of pocket money.</summary>
    private async Task<bool> AllowanceEntryFormAsync(GroupDetailDto group, AllowanceDto a, string kind)
    {
        var amount = new InputField { Label = T("amount") + " (" + group.Currency + ")", Placeholder = "0,00",
            Keyboard = Keyboard.Numeric, MaxLength = 12 };
        var datePicker = new DatePicker { Date = DateTime.Today, Format = "d MMM yyyy" };
        var note = new InputField { Label = T("notes_optional"),
            Placeholder = kind == "extra" ? T("allowance_extra_placeholder") : T("allowance_deduction_placeholder"), MaxLength = 200 };
        var body = new VerticalStackLayout { Spacing = 12 };
        body.Add(amount);
        body.Add(FieldLabel(T("date")));
        body.Add(WrapInput(datePicker));
        body.Add(note);
        bool saved = false;
        // Title: what is being added and for whom; subtitle: the group.
        string title = string.Format(T(kind == "extra" ? "allowance_extra_title" : "allowance_deduction_title"), a.ChildName);
        var page = new DialogPage(title, group.Name, DialogKind.None, body,
            [new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
             new DialogButton("save", T("save_changes"), DialogButtonRole.Primary, async () =>
             {
                 amount.ErrorText = string.Empty;
                 if (!AmountParser.TryParse(amount.Text, out decimal value) || value <= 0)
                 { amount.ErrorText = T("amount_invalid"); return false; }
                 // The entry is posted inside the save callback, so a server error lands in the
                 // amount field rather than closing the dialog. Blank notes are sent as null.
                 var result = await _api.PostAsync<AllowanceEntryRequest, AllowanceDto>(
                     $"allowances/{a.Id}/entries",
                     new AllowanceEntryRequest(kind, value, AsUtcDate(datePicker.Date ?? DateTime.Today),
                         string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim()));
                 if (result is null) { amount.ErrorText = _api.LastError ?? T("error_generic"); return false; }
                 saved = true;
                 return true;
             })], true, true, 480);
        FocusOnAppear(page, amount);
        // True needs both the save key and the saved flag, which is set only after the server
        // accepted the entry.
        return await _dialogs.ShowAsync(page) == "save" & saved;
    }

    /// <summary>
    /// Each choice maps to a frequency and a step, e.g. quarterly is monthly with interval 3 and
    /// every two weeks is weekly with interval 2. EditSeriesAsync reads a choice by the picker
    /// index, so the order here is the order shown.
    /// </summary>
    internal static readonly (string Key, string Frequency, int Interval)[] RepeatChoicesAll =
    [
        ("weekly", "weekly", 1),
        ("2weeks", "weekly", 2),
        ("monthly", "monthly", 1),
        ("quarterly", "monthly", 3),
        ("yearly", "yearly", 1)
    ];

    /// <summary>
    /// A shorter list: weekly, every two weeks and monthly only.
    /// </summary>
    private static readonly (string Key, string Frequency, int Interval)[] RepeatChoicesPocket =
    [
        ("weekly", "weekly", 1),
        ("2weeks", "weekly", 2),
        ("monthly", "monthly", 1)
    ];

    /// <summary>
    /// A plain button given the named "SecondaryButtonSmall" style by ApplyStyle.
    /// </summary>
    internal static Button SmallSecondaryButton(string text)
    {
        var button = new Button { Text = text };
        ApplyStyle(button, "SecondaryButtonSmall");
        return button;
    }
}
