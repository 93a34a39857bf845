using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Interfaces;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// App-specific dialog presets built on the shared <see cref="DialogPage"/> primitive.
/// Everything comes back as plain data, so pages can await a result.
/// </summary>
public partial class AppDialogs
{
    private        async Task<bool> ShowCreateContributionAsync(GroupDetailDto group, Guid me)
    {
        var recipient = group.Members.FirstOrDefault(m => m.IsSharedAccount);

        // Sender defaults to the current user; the recipient defaults to the shared account, or
        // else to the first other member.
        var fromPicker = MemberPicker(group, _ => true, me, out var fromList);
        var toPicker   = MemberPicker(group, _ => true,
            recipient?.UserId ?? group.Members.FirstOrDefault(m => m.UserId != me)?.UserId, out var toList);
        var amount = new InputField
        {
            Label = $"{T("amount")} ({group.Currency})", Placeholder = "0,00",
            Keyboard = Microsoft.Maui.Keyboard.Numeric, MaxLength = 12, Icon = "\uE056"
        };
        var description = new InputField
        {
            Label = T("description_optional"),
            Placeholder = T("transfer_placeholder"), MaxLength = 200
        };
        var repeat = RepeatPicker(RepeatChoicesAll, "monthly", 1);
        var startPicker = new DatePicker
        {
            Date = DateTime.Today, Format = "d MMM yyyy"
        };
        var (endRow, endBox) = CheckRow(T("rec_until"), false);
        var endPicker = new DatePicker
        {
            Date = DateTime.Today.AddMonths(12), Format = "d MMM yyyy",
            IsVisible = false
        };
        endBox.CheckedChanged += (_, _) => endPicker.IsVisible = endBox.IsChecked;
        var error = new Label
        {
            FontSize = 12, TextColor = Brand.Danger, IsVisible = false
        };

        var body = new VerticalStackLayout { Spacing = 12 };
        body.Add(FieldLabel(T("transfer_from"))); body.Add(WrapInput(fromPicker));
        body.Add(FieldLabel(T("transfer_to")));   body.Add(WrapInput(toPicker));
        body.Add(amount);
        body.Add(FieldLabel(T("repeat"))); body.Add(WrapInput(repeat));
        body.Add(description);
        body.Add(FieldLabel(T("rec_first_date"))); body.Add(WrapInput(startPicker));
        body.Add(endRow);
        body.Add(WrapInput(endPicker));
        body.Add(error);
        body.Add(SmallHint(T("transfer_hint")));

        var created = false;
        string? limitCode = null;

        async Task<bool> SaveAsync()
        {
            error.Text = string.Empty;
            error.IsVisible = false;
            if (fromPicker.SelectedIndex < 0 || fromPicker.SelectedIndex >= fromList.Count ||
                toPicker.SelectedIndex   < 0 || toPicker.SelectedIndex   >= toList.Count)
            {
                error.Text = T("validation_required");
                error.IsVisible = true;
                return false;
            }
            var from = fromList[fromPicker.SelectedIndex];
            var to   = toList[toPicker.SelectedIndex];

            // Keeps only digits and separators, so a symbol or space typed by the user never
            // blocks parsing; an empty result fails TryParse below.
            var typed = string.Concat((amount.Text ?? "").Where(ch => char.IsDigit(ch) || ch == ',' || ch == '.'));
            // With a comma present, dots are read as thousands separators and the comma as
            // decimal: "1.234,50" becomes "1234.50" and parses as 1234.5. Without a comma, "12.5"
            // parses as 12.5. Zero or negative is rejected.
            if (!decimal.TryParse(typed.Contains(',') ? typed.Replace(".", "").Replace(",", ".") : typed,
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value)
                || value <= 0)
            { amount.ErrorText = ""; amount.ErrorText = T("amount_invalid"); error.IsVisible = false; return false; }

            var compensation = to.IsSharedAccount;

            // Mirror the backend's gates here: posting when the limit (or the "real transfer
            // needs both sides as people" rule) rejects it anyway just burns an attempt
            // instead of showing a helpful screen.
            if (compensation) limitCode = "contribution.compensation";
            else if (from.IsVirtual || to.IsVirtual) limitCode = "contribution.even_big";
            else if (from.UserId == to.UserId) error.Text = T("transfer_same_person");
            else if (value > ExpensesPage.EvenSplitCap ||
                     (typed.IndexOfAny(new[] { ',', '.' }) >= 0 && typed.Split(new[] { ',', '.' }).Last().Any(c => c != '0')))
                 error.Text = T("transfer_round_only");
            // A limit code closes the dialog path with false; the limit screen is shown only after
            // the dialog has been dismissed, so the two never overlap.
            if (limitCode is not null || error.Text.Length > 0)
            {
                // Shows the label only for text errors; a limit code alone leaves it hidden.
                error.IsVisible = error.Text.Length > 0;
                return false;
            }

            try
            {
                await _api.PostAsync($"groups/{group.Id}/contributions", new
                {
                    from_user_id = from.UserId, to_user_id = to.UserId, amount = value,
                    description = string.IsNullOrWhiteSpace(description.Text) ? (string?)null : description.Text.Trim(),
                    frequency = RepeatAt(repeat.SelectedIndex).Key,
                    start_date = startPicker.Date?.Date,
                    end_date = endBox.IsChecked ? endPicker.Date?.Date : null,
                });
                // Save returns true only after the post succeeds, and only then does the dialog
                // close.
                created = true;
                return true;
            }
            catch (PlanLimitException ex)
            {
                _loc.RecordPlanLimit(ex.Code);
                // A server-side limit takes the same route as the local gates, so one screen
                // handles both.
                limitCode = ex.Code;
                return false;
            }
            catch (Exception ex)
            {
                // Appends the inner message when present, so a wrapped network error still shows
                // its cause.
                error.Text = $"{ex.Message}{(ex.InnerException is null ? "" : " — " + ex.InnerException.Message)}";
                error.IsVisible = true;
                return false;
            }
        }

        var page = new DialogPage(T("rec_new_transfer"), group.Name, DialogKind.None, body,
            new[] { new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary), new DialogButton("save", T("rec_set_up"), DialogButtonRole.Primary, SaveAsync) },
            true, true, 480);
        FocusOnAppear(page, amount);

        var result = await _dialogs.ShowAsync(page);
        // This runs once the dialog has closed, whichever button closed it, as soon as any save
        // attempt has set a limit code.
        if (limitCode is not null)
            await PlanLimits.ShowLimitAsync(_dialogs, _loc, limitCode, group.Id.ToString());
        // Both conditions are required; "save" without a successful post does not count as
        // created.
        return result == "save" && created;
    }
}
