/*
 * Builds a modal form for creating or editing a group activity, alongside small clipboard and
 * copy-feedback helpers. ActivityFormAsync lays out a name field, an optional date, one checkbox
 * per member whose status is not "left", and notes. It then hands its local SaveAsync to the
 * dialog's primary button. SaveAsync validates the inputs, posts or puts the request, and stores
 * the reply in a captured variable. That variable is returned only when the dialog closes with
 * "save".
 */
using System.Diagnostics;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs
{
    // Parsed like the saved amount, so the preview and the save agree for any separator style.
    private static decimal ParseMoney(string? text, System.Globalization.CultureInfo culture)
        => AmountParser.TryParse(text, out var amount) ? amount : 0m;

    private static Task<bool> Copy(string value) => ClipboardHelper.TryCopyAsync(value);

    /// <summary>
    /// Confirms a copy: the button shows the text for 1.6 seconds and then goes back to its normal
    /// label. The feedback label stays visible.
    /// </summary>
    private static async Task Flash(Button copy, Label feedback, string icon, string text)
    {
        try
        {
            // The label is captured before it is overwritten so it can be restored after the
            // delay.
            var label = copy.Text;
            feedback.Text = text;
            feedback.TextColor = Brand.SuccessText;
            feedback.IsVisible = true;
            copy.Text = text;
            await Task.Delay(1600);
            copy.Text = label;
        }
        catch (Exception ex)
        {
            // The copy handler is async void, so any exception is caught here; otherwise it
            // would escape to the UI thread.
            Debug.WriteLine($"Copy handler: {ex}");
        }
    }

    /// <summary>Creates or edits an activity; null when cancelled.</summary>
    public async Task<ActivityDto?> ActivityFormAsync(Guid groupId, List<GroupMemberDto> members, ActivityDto? existing = null)
    {
        var nameField = new InputField { Label = T("name"), Text = existing?.Name ?? string.Empty, MaxLength = 100 };
        var (dateRow, dateBox) = CheckRow(T("date"), existing?.Date != null);
        // Without a stored date the picker starts at today; a stored date is converted to local
        // time before its day is taken.
        var datePicker = new DatePicker { Date = (existing?.Date ?? DateTime.Today).ToLocalTime().Date, Format = "d MMM yyyy", IsVisible = dateBox.IsChecked };
        dateBox.CheckedChanged += (_, e) => datePicker.IsVisible = e.Value;
        var notes = new Editor { Text = existing?.Notes ?? string.Empty, Placeholder = T("notes_optional"), AutoSize = EditorAutoSizeOption.TextChanges };
        var participantsError = new Label { FontSize = 12, TextColor = Brand.Danger, IsVisible = false };
        var boxes = new List<(GroupMemberDto Member, CheckBox Box)>();
        var body = new VerticalStackLayout { Spacing = 12 };
        body.Add(nameField);
        body.Add(dateRow); body.Add(WrapInput(datePicker));
        body.Add(FieldLabel(T("participants")));
        foreach (var m in members.Where(m => m.Status != "left"))
        {
            // For a new activity every listed member starts checked; when editing, only members
            // already among the participants are checked.
            var (row, box) = CheckRow(m.DisplayName, existing == null || existing.ParticipantIds.Contains(m.UserId));
            boxes.Add((m, box));
            body.Add(row);
        }
        body.Add(participantsError);
        body.Add(WrapInput(notes));
        ActivityDto? saved = null;

        async Task<bool> SaveAsync()
        {
            // Errors from an earlier attempt are cleared first, so only the current failure is
            // shown.
            nameField.ErrorText = string.Empty;
            participantsError.IsVisible = false;
            if (string.IsNullOrWhiteSpace(nameField.Text))
            {
                nameField.ErrorText = T("field_required");
                return false;
            }

            // Ids come only from the shown checkboxes, so a participant whose status is "left" is
            // not in the saved list.
            var participantIds = boxes.Where(b => b.Box.IsChecked).Select(b => b.Member.UserId).ToList();
            if (participantIds.Count == 0)
            {
                participantsError.Text = T("participants_required");
                participantsError.IsVisible = true;
                return false;
            }

            var request = new SaveActivityRequest(
                nameField.Text.Trim(),
                dateBox.IsChecked ? AsUtcDate(datePicker.Date ?? DateTime.Today) : null,
                string.IsNullOrWhiteSpace(notes.Text) ? null : notes.Text.Trim(),
                participantIds);

            // A new activity is posted to the group's collection; an edit is put to the activity's
            // own path.
            saved = existing == null
                ? await _api.PostAsync<SaveActivityRequest, ActivityDto>($"groups/{groupId}/activities", request)
                : await _api.PutAsync<SaveActivityRequest, ActivityDto>($"groups/{groupId}/activities/{existing.Id}", request);

            if (saved == null)
            {
                // The API's last error is shown under the name field, or a generic message when
                // there is none.
                nameField.ErrorText = _api.LastError ?? T("error_generic");
                return false;
            }
            return true;
        }

        var page = new DialogPage(existing == null ? T("activity_new") : T("activity_edit"), null, DialogKind.None, body,
            [new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
             new DialogButton("save", existing == null ? T("add") : T("save_changes"), DialogButtonRole.Primary, SaveAsync)], true, true, 480);
        FocusOnAppear(page, nameField);
        // Any result other than "save", such as cancel, gives null.
        return await _dialogs.ShowAsync(page) == "save" ? saved : null;
    }
}
