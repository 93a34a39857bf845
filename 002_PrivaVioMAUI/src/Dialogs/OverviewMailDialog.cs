/*
 * Builds a modal dialog in code for mailing a group overview. The user ticks recipients, picks a
 * period, chooses whether expenses are included, may add a message and may copy the mail to the
 * group admins. One list of RecipientItem objects is shared by the row checkboxes, the select
 * buttons, the counter and the request builder, so each change passes through that list and
 * RefreshSelection. Preview posts the request to the API and opens a nested page, while send
 * validates, posts and stores the response in local variables. Once the dialog returns "send",
 * ShowOutcomeAsync turns those values into a success, partial or failure message.
 */
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.Controls.Shapes;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// Mail-overview dialog: pick recipients (all / free selection, optionally copied to the group
/// admins), a period filter and an optional message, then preview or send the overview mail.
/// </summary>
public partial class OverviewMailDialog
{
    private readonly IDialogService _dialogs;
    private readonly IApiService _api;
    private readonly ILocalizationService _loc;

    public OverviewMailDialog(IDialogService dialogs, IApiService api, ILocalizationService localization)
    {
        _dialogs = dialogs;
        _api = api;
        _loc = localization;
    }

    private string T(string key) => _loc.T(key);

    /// <summary>
    /// Returns true only when the send response reports at least one mail as sent; cancelling,
    /// closing or a failed send give false. members is read once, so the set of rows stays fixed
    /// while the dialog is open.
    /// </summary>
    public async Task<bool> ShowAsync(Guid groupId, string groupName, IReadOnlyList<OverviewRecipient> members)
    {
        // Current user first; others alphabetical. Members that cannot be mailed start deselected.
        var items = members.OrderByDescending(m => m.IsMe).ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(m => new RecipientItem { Member = m, IsSelected = m.Unavailable == null })
            .ToList();
        // "Select all" only picks members that can be mailed.
        var selectable = items.Where(i => i.Member.Unavailable == null).ToList();

        // The copy row starts hidden. RefreshSelection shows it when any member is managed, and
        // BuildRequest ignores this checkbox while the row is hidden.
        var copyToManagers = new CheckBox { IsChecked = false, VerticalOptions = LayoutOptions.Center };
        var copyRow = new Grid { ColumnSpacing = 6 };
        copyRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        copyRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        copyRow.Add(copyToManagers, 0, 0);
        var copyLabel = new Label { Text = T("overview_copy_to_managers"), FontSize = 14, VerticalOptions = LayoutOptions.Center };
        var tapCopy = new TapGestureRecognizer();
        // Tapping the label flips the checkbox, so the text acts as part of the control; the
        // include-expenses row below works the same way.
        tapCopy.Tapped += (_, _) => copyToManagers.IsChecked = !copyToManagers.IsChecked;
        copyLabel.GestureRecognizers.Add(tapCopy);
        copyRow.Add(copyLabel, 1, 0);
        copyRow.IsVisible = false;

        var countLabel = new Label { FontSize = 12, TextColor = Brand.TextSecondary };
        var recipientsError = new Label { FontSize = 12, TextColor = Brand.Danger, IsVisible = false };

        // Recomputes the counter and the copy-row visibility from items. It runs after every row
        // checkbox change and after the bulk buttons; with 3 of 5 rows ticked, the localized "n of
        // m" format receives 3 and 5.
        void RefreshSelection()
        {
            var count = items.Count(i => i.IsSelected);
            countLabel.Text = string.Format(T("overview_n_of_m"), count, items.Count);
            // Only managed members need the admin-copy checkbox.
            copyRow.IsVisible = items.Any(i => i.Member.IsManaged);
            // The recipients error is only hidden here, never shown, so it disappears as soon as
            // at least one row is selected again.
            if (count > 0) recipientsError.IsVisible = false;
        }

        var list = new VerticalStackLayout { Spacing = 2 };
        foreach (var item in items)
            list.Add(RecipientRow(item, RefreshSelection));
        // set initial count + copy row visibility
        RefreshSelection();

        var selectAll = TextButton(T("select_all"));
        selectAll.Clicked += (_, _) =>
        {
            // Uses the selectable list, so members with an Unavailable reason are skipped even
            // when they are managed; those have to be ticked one by one.
            foreach (var item in selectable) item.IsSelected = true;
            RefreshSelection();
        };
        var selectNone = TextButton(T("select_none"));
        selectNone.Clicked += (_, _) =>
        {
            // Clears every row, including rows whose checkbox is disabled.
            foreach (var item in items) item.IsSelected = false;
            RefreshSelection();
        };

        var recipientsHeader = new Grid();
        recipientsHeader.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        recipientsHeader.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        recipientsHeader.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var titleStack = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        titleStack.Add(FieldLabel(T("overview_to_whom")));
        titleStack.Add(countLabel);
        recipientsHeader.Add(titleStack, 0, 0);
        recipientsHeader.Add(selectAll, 1, 0);
        recipientsHeader.Add(selectNone, 2, 0);

        var listBox = new Border
        {
            Stroke = new SolidColorBrush(Brand.LightGrey),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(4),
            Content = new ScrollView { Content = list, MaximumHeightRequest = 220 }
        };

        // The order of these entries must match the Period enum, because BuildRequest casts
        // SelectedIndex directly to Period.
        var periodPicker = new Picker
        {
            ItemsSource = new List<string>
            {
                T("overview_period_all"),
                T("period_this_month"),
                T("overview_period_last_month"),
                T("period_last_3_months"),
                T("period_this_year")
            },
            SelectedIndex = 0
        };
        SemanticProperties.SetDescription(periodPicker, T("filter_period"));

        var includeExpenses = new CheckBox { IsChecked = true, VerticalOptions = LayoutOptions.Center };
        var includeRow = new Grid { ColumnSpacing = 6 };
        includeRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        includeRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        includeRow.Add(includeExpenses, 0, 0);
        var includeLabel = new Label { Text = T("overview_include_expenses"), FontSize = 14, VerticalOptions = LayoutOptions.Center };
        var tapInclude = new TapGestureRecognizer();
        tapInclude.Tapped += (_, _) => includeExpenses.IsChecked = !includeExpenses.IsChecked;
        includeLabel.GestureRecognizers.Add(tapInclude);
        includeRow.Add(includeLabel, 1, 0);

        // Custom message, capped at 500 characters.
        var message = new Editor { Placeholder = T("overview_message_placeholder"), AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 72, MaxLength = 500 };
        var messageCount = new Label { FontSize = 11, TextColor = Brand.TextSecondary, HorizontalTextAlignment = TextAlignment.End, Text = "0 / 500" };
        // NewTextValue may be null, which counts as 0 characters; the 500 here repeats the
        // editor's MaxLength.
        message.TextChanged += (_, e) => messageCount.Text = $"{e.NewTextValue?.Length ?? 0} / 500";

        // Reads the controls at call time, so preview and send each reflect the current form. For
        // a preview the recipient list is passed as null, and only the send path carries the
        // selected user ids. A blank message becomes null and any other message is trimmed. The
        // admin copy is requested only when the copy row is visible and its box is checked.
        SendOverviewEmailRequest BuildRequest(bool forPreview)
        {
            // SelectedIndex is -1 when nothing is selected; clamping it to 0 falls back to
            // Period.All, which yields no date bounds.
            var (from, to) = Range((Period)Math.Max(0, periodPicker.SelectedIndex));
            var ids = items.Where(i => i.IsSelected).Select(i => i.Member.UserId).ToList();
            return new SendOverviewEmailRequest(
                forPreview ? null : ids,
                from,
                to,
                includeExpenses.IsChecked,
                string.IsNullOrWhiteSpace(message.Text) ? null : message.Text!.Trim(),
                copyRow.IsVisible && copyToManagers.IsChecked);
        }

        // Filled by the send button and evaluated once the dialog has closed.
        SendOverviewEmailResponse? result = null;
        // These are written inside the send callback and read after the dialog closes, since the
        // dialog itself yields only a string that is compared with "send".
        string? sendError = null;
        int? sendStatus = null;

        var body = new VerticalStackLayout { Spacing = 16 };
        body.Add(recipientsHeader);
        body.Add(listBox);
        body.Add(recipientsError);
        var periodBlock = new VerticalStackLayout { Spacing = 6 };
        periodBlock.Add(FieldLabel(T("filter_period")));
        periodBlock.Add(AppDialogs.WrapInput(periodPicker));
        periodBlock.Add(new Label { Text = T("overview_period_hint"), FontSize = 12, TextColor = Brand.TextSecondary });
        body.Add(periodBlock);
        body.Add(includeRow);
        body.Add(copyRow);
        var messageBlock = new VerticalStackLayout { Spacing = 6 };
        messageBlock.Add(FieldLabel(T("overview_message")));
        messageBlock.Add(AppDialogs.WrapInput(message));
        messageBlock.Add(messageCount);
        body.Add(messageBlock);
        body.Add(Hint(T("overview_personal_hint")));

        var page = new DialogPage(
            T("overview_mail_title"),
            string.Format(T("overview_mail_intro"), groupName),
            DialogKind.None,
            body,
            new[]
            {
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("preview", T("overview_preview"), DialogButtonRole.Secondary, async () =>
                {
                    // A null preview means the call failed, and the service's LastError is shown
                    // instead. This handler returns false in both branches, unlike send, which
                    // returns true once it has posted.
                    var preview = await _api.PostAsync<SendOverviewEmailRequest, OverviewEmailPreviewDto>($"groups/{groupId}/overview-email/preview", BuildRequest(forPreview: true));
                    if (preview == null)
                    {
                        await _dialogs.ErrorAsync(_api.LastError);
                        return false;
                    }
                    await ShowPreviewAsync(preview);
                    return false;
                }),
                new DialogButton("send", T("overview_send"), DialogButtonRole.Primary, async () =>
                {
                        // Validation runs before any request. An empty selection shows the
                        // pick-a-recipient error, and a selected member with an Unavailable reason
                        // requires the admin copy. Such a member can only be selected when
                        // managed: other unavailable rows start deselected, have a disabled
                        // checkbox, ignore taps and are skipped by select all. A managed member
                        // also makes the copy row visible, so the copy can be chosen.
                        var request = BuildRequest(forPreview: false);
                        if (request.RecipientUserIds == null || request.RecipientUserIds.Count == 0)
                        {
                            recipientsError.Text = T("overview_pick_recipient");
                            recipientsError.IsVisible = true;
                            return false;
                        }

                        // Selected members without a usable address need the copy to the admins.
                        if (!request.CopyToManagers && items.Any(i => i.IsSelected && i.Member.Unavailable != null))
                        {
                            recipientsError.Text = T("overview_unavailable_needs_copy");
                            recipientsError.IsVisible = true;
                            return false;
                        }

                        result = await _api.PostAsync<SendOverviewEmailRequest, SendOverviewEmailResponse>($"groups/{groupId}/overview-email", request);
                        // LastError and LastStatusCode are read right after this post, so they
                        // describe this request and not a later call on the same service. The
                        // handler returns true even when the post failed, leaving the verdict to
                        // ShowOutcomeAsync.
                        sendError = _api.LastError;
                        sendStatus = _api.LastStatusCode;
                        return true;
                })
            },
            closeOnBackdrop: true,
            maxWidth: 560);

        // Cancel, a backdrop close or any result other than "send" ends here without an outcome
        // message.
        if (await _dialogs.ShowAsync(page) != "send")
            return false;

        return await ShowOutcomeAsync(result, sendError, sendStatus);
    }

    private async Task<bool> ShowOutcomeAsync(SendOverviewEmailResponse? result, string? error, int? status)
    {
        // A null response and a response with zero sent mails are both treated as failure. Status
        // 503 and 429 each get their own text; any other case shows the generic text, with the API
        // error appended after a blank line when one exists.
        if (result == null || result.Sent == 0)
        {
            var message = status == 503
                ? T("overview_mail_not_configured")
                : status == 429
                    ? T("overview_too_many")
                    : T("overview_failed") + (string.IsNullOrWhiteSpace(error) ? "" : "\n\n" + error);
            await _dialogs.AlertAsync(T("overview_failed_title"), message, DialogKind.Error, null);
            return false;
        }

        // Everything was delivered, so a success alert shows the sent count.
        if (result.Failed == 0)
        {
            await _dialogs.AlertAsync(T("overview_sent_title"), string.Format(T("overview_sent_body"), result.Sent), DialogKind.Success, null);
            return true;
        }

        // Partial success: Sent is non-zero and Failed is non-zero here. Each failure is listed
        // with its name and error, and the method still returns true because some mails went out.
        var details = DetailsView.Create(result.Failures.Select(f => (f.Name, f.Error)));
        var page = new DialogPage(
            T("overview_partly_sent_title"),
            string.Format(T("overview_partly_sent_body"), result.Sent, result.Failed),
            DialogKind.Warning,
            details,
            new[] { new DialogButton("ok", T("done"), DialogButtonRole.Primary) },
            closeOnBackdrop: true,
            maxWidth: 480);
        await _dialogs.ShowAsync(page);
        return true;
    }

    /// <summary>Shows the generated mail (subject and HTML) in its own dialog page.</summary>
    private async Task ShowPreviewAsync(OverviewEmailPreviewDto preview)
    {
        var subject = new Label { Text = preview.Subject, FontFamily = "InterSemiBold", FontSize = 14, TextColor = Brand.Charcoal };
        // The design background keeps the mail framed and legible.
        var web = new WebView { Source = new HtmlWebViewSource { Html = preview.Html }, HeightRequest = 560, BackgroundColor = Brand.OffWhite };

        var body = new VerticalStackLayout { Spacing = 10 };
        body.Add(new Label { Text = T("overview_subject"), FontSize = 12, TextColor = Brand.TextSecondary });
        body.Add(subject);
        body.Add(new Border
        {
            Stroke = new SolidColorBrush(Brand.LightGrey),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = 0,
            Content = web
        });

        var page = new DialogPage(
            T("overview_preview_title"),
            T("overview_preview_hint"),
            DialogKind.None,
            body,
            new[] { new DialogButton("ok", T("overview_back_to_form"), DialogButtonRole.Primary) },
            closeOnBackdrop: true,
            maxWidth: 720);
        await _dialogs.ShowAsync(page);
    }

    private enum Period { All, ThisMonth, LastMonth, Last3Months, ThisYear }

    /// <summary>
    /// Converts a period to inclusive day bounds based on DateTime.Today, while All gives (null,
    /// null), meaning no filter. On the 15th of a 30-day month, ThisMonth spans the 1st to the 30th
    /// (next month's 1st minus one day). LastMonth spans the previous month from its 1st to its
    /// last day, and Last3Months runs from the 16th three months back up to today. AddMonths clamps
    /// to the last day of a shorter month. ThisYear covers the whole calendar year, days still
    /// ahead included.
    /// </summary>
    private static (DateTime? from, DateTime? to) Range(Period period)
    {
        var today = DateTime.Today;
        var thisMonthStart = new DateTime(today.Year, today.Month, 1);
        return period switch
        {
            Period.ThisMonth => (thisMonthStart, thisMonthStart.AddMonths(1).AddDays(-1)),
            Period.LastMonth => (thisMonthStart.AddMonths(-1), thisMonthStart.AddDays(-1)),
            Period.Last3Months => (today.AddMonths(-3).AddDays(1), today),
            Period.ThisYear => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
            _ => (null, null)
        };
    }

    // ---------------------------------------------------------------- chrome

    /// <summary>Selection state of one member row; the row's checkbox binds to it.</summary>
    internal sealed partial class RecipientItem : ObservableObject
    {
        /// <summary>
        /// Member is fixed at creation. The generated IsSelected property raises change
        /// notifications for the checkbox binding, and the field's default of true is always
        /// overwritten where ShowAsync creates the items.
        /// </summary>
        public required OverviewRecipient Member { get; init; }
        [ObservableProperty] private bool isSelected = true;
    }

    /// <summary>A member row: checkbox, avatar and name (greyed, with the reason shown when the
    /// member cannot be mailed); tapping the row toggles the selection.</summary>
    private View RecipientRow(RecipientItem item, Action changed)
    {
        // A row is interactive when the member has no Unavailable reason or is managed. This
        // matches the send check, which accepts selected unavailable members only together with
        // the admin copy.
        var available = item.Member.Unavailable == null || item.Member.IsManaged;
        var check = new CheckBox { VerticalOptions = LayoutOptions.Center, IsEnabled = available };
        // The two-way binding keeps the checkbox and the item in step. A row tap or select all
        // changes IsSelected, the checkbox follows, and its CheckedChanged handler then refreshes
        // the counter.
        check.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(RecipientItem.IsSelected), BindingMode.TwoWay, source: item));
        check.CheckedChanged += (_, _) => changed();

        // Marks the current user and managed members in the displayed name only; the avatar still
        // receives the plain name.
        var name = item.Member.IsMe ? $"{item.Member.Name} ({T("you")})" : item.Member.Name;
        if (item.Member.IsManaged) name += " · " + T("without_app");
        var texts = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center, Opacity = available ? 1 : 0.6 };
        texts.Add(new Label { Text = name, FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.Charcoal, LineBreakMode = LineBreakMode.TailTruncation });
        // The second line shows the Unavailable reason instead of the email whenever a reason is
        // set.
        texts.Add(new Label { Text = item.Member.Unavailable ?? item.Member.Email, FontSize = 12, TextColor = Brand.TextSecondary, LineBreakMode = LineBreakMode.TailTruncation });

        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(4, 4, 8, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.Add(check, 0, 0);
        row.Add(new Avatar { DisplayName = item.Member.Name, Source = item.Member.Photo, Size = 32 }, 1, 0);
        row.Add(texts, 2, 0);
        var tap = new TapGestureRecognizer();
        // Taps on non-interactive rows are ignored, matching the disabled checkbox.
        tap.Tapped += (_, _) => { if (available) item.IsSelected = !item.IsSelected; };
        row.GestureRecognizers.Add(tap);
        return row;
    }

    private static Label FieldLabel(string text) => new()
    {
        Text = text,
        FontFamily = "InterMedium",
        FontSize = 14,
        TextColor = Brand.DeepTeal
    };

    /// <summary>
    /// Builds an info box with an icon glyph from the Lucide font beside wrapping text, on a tinted
    /// rounded background without a stroke.
    /// </summary>
    private static View Hint(string text)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(new Label { Text = "\uE0FE", FontFamily = "Lucide", FontSize = 16, TextColor = Brand.DeepTeal, VerticalOptions = LayoutOptions.Start }, 0, 0);
        grid.Add(new Label { Text = text, FontSize = 13, TextColor = Brand.Charcoal }, 1, 0);
        return new Border
        {
            BackgroundColor = Brand.TealTint,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(12, 10),
            Content = grid
        };
    }

    /// <summary>Text button with the same balanced height as dialog actions (app style "TertiaryButton").</summary>
    private static Button TextButton(string text)
    {
        // Falls back to an unstyled button when there is no current application or no
        // TertiaryButton style resource; the height is 32 either way.
        var button = new Button { Text = text, HeightRequest = 32 };
        if (Application.Current?.Resources.TryGetValue("TertiaryButton", out var style) == true && style is Style s)
            button.Style = s;
        button.HeightRequest = 32;
        return button;
    }
}
