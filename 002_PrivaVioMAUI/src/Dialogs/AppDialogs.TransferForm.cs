/*
 * Builds and shows a form dialog for setting up a recurring transfer between two group members,
 * and reports whether one was created. A local SaveAsync, attached to the save button, reads the
 * form's controls, checks them, and posts the request. It records the outcome in the shared locals
 * created and limitCode. Once the dialog closes, any plan-limit code is shown in its own dialog,
 * and true comes back only if the save button closed the dialog after a successful post.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// App-specific dialog presets built on the shared <see cref="DialogPage"/> primitive.
/// Everything comes back as plain data, so pages can await a result.
/// </summary>
public partial class AppDialogs
{
    private async Task<bool> TransferFormAsync(GroupDetailDto group, Guid me)
    {
        var recipient = group.Members.FirstOrDefault(m => m.IsSharedAccount);

        var fromPicker = MemberPicker(group, _ => true, me, out var fromList);
        // The default recipient is the shared-account member if there is one, otherwise the first
        // member other than me; it can be null when neither exists.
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
        // The end-date picker is visible only while the box is ticked, and the same IsChecked
        // value decides whether an end date goes into the request.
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
            amount.ErrorText = string.Empty;
            error.IsVisible = false;
            // The amount must parse and be strictly positive, so "0" or an empty field both stop
            // here with the field error.
            if (!AmountParser.TryParse(amount.Text, out var value) || value <= 0m)
            {
                amount.ErrorText = T("amount_invalid");
                return false;
            }

            var fromId = fromList.ElementAtOrDefault(fromPicker.SelectedIndex)?.UserId;
            var toId = toList.ElementAtOrDefault(toPicker.SelectedIndex)?.UserId;
            // ElementAtOrDefault turns a SelectedIndex of -1 into null, so an unset picker fails
            // here, as does picking the same member on both sides.
            if (fromId == null || toId == null || fromId == toId)
            {
                error.Text = T("err_transfer_same");
                error.IsVisible = true;
                return false;
            }

            // Math.Max maps an unselected index of -1 to the first repeat choice instead of
            // throwing.
            var choice = RepeatChoicesAll[Math.Max(0, repeat.SelectedIndex)];
            var request = new CreateRecurringRequest(
                "transfer",
                choice.Frequency,
                choice.Interval,
                AsUtcDate(startPicker.Date ?? DateTime.Today),
                endBox.IsChecked ? AsUtcDate(endPicker.Date ?? DateTime.Today) : null,
                null,
                fromId,
                toId,
                value,
                string.IsNullOrWhiteSpace(description.Text) ? null : description.Text.Trim());

            var response = await _api.PostAsync<CreateRecurringRequest, CreateRecurringResponse>($"groups/{group.Id}/recurring", request);
            if (response == null)
            {
                // A plan-limit error returns true so the dialog closes. created stays false, so
                // the method still returns false and only the limit notice follows.
                if (PlanLimits.IsLimitCode(_api.LastErrorCode))
                {
                    limitCode = _api.LastErrorCode;
                    return true;
                }
                error.Text = _api.LastError ?? T("error_generic");
                error.IsVisible = true;
                return false;
            }

            created = true;
            return true;
        }

        var page = new DialogPage(T("rec_new_transfer"), group.Name, DialogKind.None, body,
            new[] { new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary), new DialogButton("save", T("rec_set_up"), DialogButtonRole.Primary, SaveAsync) },
            true, true, 480);
        FocusOnAppear(page, amount);

        var result = await _dialogs.ShowAsync(page);
        // The limit notice is shown only after ShowAsync has returned, so it appears once the form
        // is gone.
        if (limitCode is not null)
            await PlanLimits.ShowLimitAsync(_dialogs, _loc, limitCode, group.Id.ToString());
        return result == "save" && created;
    }
}
