/*
 * Builds and runs the dialogs that follow a satisfaction score. A score of 4 or more gets a
 * thank-you dialog with an optional note and a share action; a lower score, or a direct call,
 * opens a form with a topic, a message and contact consent. Both paths pass what the user entered
 * to the feedback service's SendAsync, then report the result through ShowSendOutcomeAsync. When a
 * score was given, it is sent even if the user leaves without writing anything. All visible text
 * comes from the localization service through T, and every dialog is shown through the injected
 * dialog service.
 */
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.Controls.Shapes;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// The well-being track's front end ("feedback" plumbing, user-facing "thoughts and ideas"): the
/// happy "could you share" pitch, and the form a low score or a "Thoughts and Ideas" shortcut opens.
/// </summary>
public class FeedbackDialogs
{
    /// <summary>
    /// One cap shared by both editors' MaxLength and the character counter's denominator, so
    /// changing it changes both together.
    /// </summary>
    private const int MaxMessageLength = 2000;

    private readonly IDialogService _dialogs;
    private readonly IFeedbackPrompts _feedback;
    private readonly IAuthService _auth;
    private readonly ILocalizationService _loc;

    public FeedbackDialogs(IDialogService dialogs, IFeedbackPrompts feedback,
        IAuthService auth, ILocalizationService localization)
    {
        _dialogs = dialogs;
        _feedback = feedback;
        _auth = auth;
        _loc = localization;
    }

    private string T(string key) => _loc.T(key);

    /// <summary>A 4–5 score gets thanks and the share pitch; a lower one opens the form.</summary>
    public async Task AfterScoreAsync(int score)
    {
        // There is no range check: 4, 5 or any larger value goes to the thank-you path, and 3, 0
        // or a negative value opens the form.
        if (score >= 4)
            await ThankYouAsync(score);
        else
            await ShowFormAsync(score);
    }

    private async Task ThankYouAsync(int score)
    {
        var note = new Editor
        {
            Placeholder = T("feedback_optional_note"),
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 64,
            MaxLength = MaxMessageLength,
        };

        var body = new VerticalStackLayout { Spacing = 12 };
        body.Add(new Label
        {
            Text = T("feedback_happy_share_hint"),
            FontSize = 14,
            TextColor = Brand.Charcoal,
        });
        body.Add(FieldLabel(T("feedback_optional_note_label")));
        body.Add(AppDialogs.WrapInput(note));

        var page = new DialogPage(
            T("feedback_happy_title"), null, DialogKind.Success, body,
            new[]
            {
                new DialogButton("close", T("feedback_close"), DialogButtonRole.Tertiary),
                new DialogButton("share", T("feedback_share_cta"), DialogButtonRole.Secondary, async () =>
                {
                    await SharePrivaVioAsync();
                    return false; // stay open so they can still send the note first
                }),
                new DialogButton("done", T("done"), DialogButtonRole.Primary),
            },
            true, true, 520);
        // The returned string is compared with the button ids. Share never closes the dialog, so
        // the choice is normally close or done.
        var choice = await _dialogs.ShowAsync(page);

        // The note goes only with Done. Whitespace-only text counts as no note; otherwise leading
        // and trailing spaces are dropped before sending.
        var message = choice != "done" || string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim();
        // SendAsync runs whatever the choice, so the score is recorded even without a note. The
        // "other" topic is attached only when there is a note, and contact permission is always
        // false here.
        var result = await _feedback.SendAsync(score, message == null ? null : "other", message, false);
        // The outcome dialog appears only when a note went out, so a send of the score alone stays
        // silent.
        if (message != null)
            await ShowSendOutcomeAsync(result);
    }

    /// <summary>"Thoughts and Ideas": topic + message, optional contact, what-we-send.</summary>
    public async Task ShowFormAsync(int? score = null)
    {
        var topics = new[]
        {
            ("bug", T("feedback_topic_bug")),
            ("idea", T("feedback_topic_idea")),
            ("question", T("feedback_topic_question")),
            ("other", T("feedback_topic_other")),
        };
        // Preselects "bug" (index 0) for a score of 3 or lower and "idea" (index 1) otherwise. The
        // pattern `score is <= 3` is false for null, so the shortcut with no score starts on
        // "idea".
        var topicPicker = new Picker
        {
            ItemsSource = topics.Select(t => t.Item2).ToList(),
            SelectedIndex = score is <= 3 ? 0 : 1,
        };
        SemanticProperties.SetDescription(topicPicker, T("feedback_topic"));

        var message = new Editor
        {
            Placeholder = T("feedback_message_placeholder"),
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 120,
            MaxLength = MaxMessageLength,
        };
        var count = new Label
        {
            FontSize = 11, TextColor = Brand.TextSecondary,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.End,
            Text = $"0 / {MaxMessageLength}",
        };
        var messageError = new Label
        {
            FontSize = 12, TextColor = Brand.Danger, IsVisible = false,
            Text = T("feedback_message_required"),
        };
        // The counter counts raw characters, whitespace included. Typing any non-whitespace text
        // hides the error again, but only the Send handler can show it.
        message.TextChanged += (_, e) =>
        {
            count.Text = $"{e.NewTextValue?.Length ?? 0} / {MaxMessageLength}";
            if (!string.IsNullOrWhiteSpace(e.NewTextValue)) messageError.IsVisible = false;
        };

        // With no signed-in user the email is empty, and the consent label is formatted with an
        // empty string.
        var email = _auth.CurrentUser?.Email ?? string.Empty;
        // Contact consent starts ticked only for a score of 3 or lower; a null score leaves it
        // unticked.
        var contact = new CheckBox { IsChecked = score is <= 3, VerticalOptions = LayoutOptions.Center };
        var contactRow = new Grid { ColumnSpacing = 6 };
        contactRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        contactRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        contactRow.Add(contact, 0, 0);
        var contactLabel = new Label
        {
            Text = string.Format(T("feedback_contact_allowed"), email),
            FontSize = 14, VerticalOptions = LayoutOptions.Center,
        };
        var tapContact = new TapGestureRecognizer();
        // Tapping the label flips the checkbox, so the whole row acts as one target.
        tapContact.Tapped += (_, _) => contact.IsChecked = !contact.IsChecked;
        contactLabel.GestureRecognizers.Add(tapContact);
        contactRow.Add(contactLabel, 1, 0);

        var body = new VerticalStackLayout { Spacing = 14 };
        var topicBlock = new VerticalStackLayout { Spacing = 6 };
        topicBlock.Add(FieldLabel(T("feedback_topic")));
        topicBlock.Add(AppDialogs.WrapInput(topicPicker));
        body.Add(topicBlock);

        var messageBlock = new VerticalStackLayout { Spacing = 6 };
        messageBlock.Add(FieldLabel(T("feedback_message")));
        messageBlock.Add(AppDialogs.WrapInput(message));
        messageBlock.Add(count);
        messageBlock.Add(messageError);
        body.Add(messageBlock);

        body.Add(contactRow);
        body.Add(WhatWeSend(score));

        // Written by the Send button's handler and read after the dialog closes; it stays null if
        // Send never succeeded.
        string? sent = null;
        var page = new DialogPage(
            score is <= 3 ? T("feedback_sad_title") : T("feedback_form_title"),
            score is <= 3 ? T("feedback_sad_intro") : T("feedback_form_intro"),
            DialogKind.None, body,
            new[]
            {
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("send", T("feedback_send"), DialogButtonRole.Primary, () =>
                {
                    // Trimming comes first, so "   " becomes empty and blocks the send. Null text
                    // gives null, which blocks it too. The trimmed text is what gets sent.
                    sent = message.Text?.Trim();
                    if (string.IsNullOrEmpty(sent))
                    {
                        messageError.IsVisible = true;
                        return Task.FromResult(false); // keep the dialog open
                    }
                    return Task.FromResult(true);
                }),
            },
            true, true, 560);

        var choice = await _dialogs.ShowAsync(page);
        // After Cancel or any other dismissal, a form opened from a score still sends that score
        // with no topic or message. The shortcut, which has a null score, sends nothing.
        if (choice != "send" || sent == null)
        {
            if (score != null)
                await _feedback.SendAsync(score, null, null, false);
            return;
        }

        // SelectedIndex is -1 when nothing is selected, and Math.Max maps that to the first topic,
        // "bug".
        var topic = topics[Math.Max(0, topicPicker.SelectedIndex)].Item1;
        var result = await _feedback.SendAsync(score, topic, sent, contact.IsChecked);
        await ShowSendOutcomeAsync(result);
    }

    /// <summary>Reports the outcome of a send — success, queued for later, or failed.</summary>
    private async Task ShowSendOutcomeAsync(FeedbackSendResult result)
    {
        // Any outcome other than these three falls to default, which passes result.Error to the
        // error dialog.
        switch (result.Outcome)
        {
            case FeedbackSendOutcome.Sent:
                await _dialogs.AlertAsync(T("feedback_thanks_title"), T("feedback_thanks_body"), DialogKind.Success);
                break;
            case FeedbackSendOutcome.Queued:
                await _dialogs.AlertAsync(T("feedback_queued_title"), T("feedback_queued_body"), DialogKind.Info);
                break;
            case FeedbackSendOutcome.TooMany:
                await _dialogs.AlertAsync(T("feedback_too_many_title"), T("feedback_too_many_body"), DialogKind.Warning);
                break;
            default:
                await _dialogs.ErrorAsync(result.Error);
                break;
        }
    }

    /// <summary>System share sheet with the website pitch; copies the link if sharing isn't possible.</summary>
    public async Task SharePrivaVioAsync()
    {
        var text = T("feedback_share_text");
        try
        {
            // The shared link gets a source query parameter appended. TrimEnd stops a trailing
            // slash on the base address from doubling.
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareTextRequest
                {
                    Title = "PrivaVio",
                    Text = text,
                    Uri = "https://shared-costs.example".TrimEnd('/') + "/?src=share",
                });
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Share failed: {ex.Message}");
            // The fallback copies the text plus the bare base address, without the source
            // parameter. The confirmation appears only if the copy succeeds; otherwise the failure
            // is silent apart from the debug line.
            if (await ClipboardHelper.TryCopyAsync($"{text} https://shared-costs.example"))
                await _dialogs.AlertAsync(T("feedback_link_copied_title"), T("feedback_link_copied_body"), DialogKind.Success);
        }
    }

    /// <summary>The "What do we send?" disclosure: version, platform, language, score.</summary>
    private Microsoft.Maui.Controls.View WhatWeSend(int? score)
    {
        // Hidden until the toggle is tapped. Values fill the localized format string by position:
        // version, platform with OS version, language, then the score or a dash when the score is
        // null.
        var details = new Label
        {
            FontSize = 12,
            TextColor = Brand.TextSecondary,
            IsVisible = false,
            Text = string.Format(
                T("feedback_what_we_send_details"),
                AppVersion.Display,
                $"{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}",
                _loc.CurrentLanguage,
                score?.ToString() ?? "—"),
        };

        var toggle = new Label
        {
            Text = T("feedback_what_we_send"),
            FontSize = 12,
            TextColor = Brand.DeepTeal,
            TextDecorations = Microsoft.Maui.TextDecorations.Underline,
        };
        var tap = new TapGestureRecognizer();
        // Each tap flips visibility, so the same link both opens and closes the details.
        tap.Tapped += (_, _) => details.IsVisible = !details.IsVisible;
        toggle.GestureRecognizers.Add(tap);

        var stack = new VerticalStackLayout { Spacing = 6 };
        stack.Add(toggle);
        stack.Add(details);

        // The tinted, rounded box is added as the last block of the form body, below the contact
        // row.
        return new Border
        {
            BackgroundColor = Brand.TealTint,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(12, 10),
            Content = stack,
        };
    }

    /// <summary>
    /// Heading style shared by every field label in both dialogs.
    /// </summary>
    private static Label FieldLabel(string text) => new()
    {
        Text = text, FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.DeepTeal,
    };
}
