/*
 * Builds the app's modal dialogs: group create and edit, joining by invite code, password reset
 * request, invite code sharing and category management. Each method assembles controls into a
 * DialogPage, hands it to the dialog service and turns the id of the button that closed it into
 * its result. Validation and server calls run inside button callbacks that return false, with an
 * error text set on a field, when the action is refused. Callbacks write into captured locals such
 * as parsedBudget, joined and changed, and the method reads them after ShowAsync returns. After
 * every API call the code reads the service's last-error properties, so those reads have to follow
 * the call they describe.
 */
using PrivaVio.Core.Constants;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;
using PrivaVio.Core.Localization;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.Controls.Shapes;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// Purpose-built business dialogs for the recurring actions of the app, each one composed from the
/// same primitives (<see cref="DialogPage"/>, <see cref="InputField"/>) so spacing, typography and
/// validation feedback are consistent everywhere. Dialogs that return a value give <c>null</c> when dismissed.
/// </summary>
public partial class AppDialogs
{
    /// <summary>
    /// Shows pages and gives back the id of the button that closed them; it also serves the choose,
    /// confirm and alert prompts used below.
    /// </summary>
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Besides sending requests, this service's LastErrorCode, LastError, LastStatusCode and
    /// LastFailureWasNetwork are read right after each call to work out why it failed.
    /// </summary>
    private readonly IApiService _api;
    /// <summary>
    /// Supplies every visible string plus the current culture, currency and language.
    /// </summary>
    private readonly ILocalizationService _loc;

    public AppDialogs(IDialogService dialogs, IApiService api, ILocalizationService localization)
    {
        _dialogs = dialogs;
        _api = api;
        _loc = localization;
    }

    private string T(string key) => _loc.T(key);

    /// <summary>Create or edit a group: name, optional description and home currency.</summary>
    public async Task<GroupFormResult?> GroupFormAsync(string title, string confirmText,
        string? name = null, string? description = null, string? currency = null, bool allowCurrency = true,
        string? kind = null, DateTime? startDate = null, DateTime? endDate = null, decimal? budget = null)
    {
        var nameField = new InputField
        {
            Label = T("group_name"), Text = name ?? string.Empty,
            Placeholder = T("group_name_placeholder"), Icon = "\uE1A4", MaxLength = 80
        };
        var descriptionField = new InputField
        {
            Label = T("description_optional"), Text = description ?? string.Empty,
            Placeholder = T("group_description_placeholder"), MaxLength = 200
        };

        // Materialised once so a picker index points at the same entry when read after saving.
        // FindIndex gives -1 for a code not in the list, and Math.Max turns that into 0, so an
        // unknown currency preselects the first entry.
        var currencies = SupportedLocales.Currencies.ToList();
        var picker = new Picker
        {
            ItemsSource = currencies.Select(c => $"{c.Code} — {c.Name} ({c.Symbol})").ToList(),
            SelectedIndex = Math.Max(0, currencies.FindIndex(c => c.Code == (currency ?? _loc.CurrentCurrency)))
        };
        // Hidden when allowCurrency is false, but the picker is still read after saving, so the
        // result then carries the passed currency or the current one.
        var currencyBlock = new VerticalStackLayout { Spacing = 6, IsVisible = allowCurrency };
        currencyBlock.Add(new Label { Text = T("currency"), FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.DeepTeal });
        currencyBlock.Add(WrapInput(picker));
        currencyBlock.Add(new Label { Text = T("currency_group_hint2"), FontSize = 12, TextColor = Brand.TextSecondary });

        // Group kind, shown through its localized label.
        var kinds = GroupKinds.All.ToList();
        // Labels are built in the same order as kinds, so the picker index is also the index into
        // kinds; a kind whose normalised value is not found falls back to index 0.
        var kindPicker = new Picker
        {
            ItemsSource = kinds.Select(k => T("group_kind_" + k)).ToList(),
            SelectedIndex = Math.Max(0, kinds.IndexOf(GroupKinds.Normalize(kind)))
        };
        SemanticProperties.SetDescription(kindPicker, T("group_kind"));
        var kindBlock = new VerticalStackLayout { Spacing = 6 };
        kindBlock.Add(new Label { Text = T("group_kind"), FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.DeepTeal });
        kindBlock.Add(WrapInput(kindPicker));

        // The planning period is optional, so the range is offered behind a check box.
        var hasPeriod = startDate is not null || endDate is not null;
        // The check box drives both the visibility of the date grid and whether any dates are
        // returned.
        var (periodRow, periodBox) = CheckRow(T("group_period_set"), hasPeriod);
        // The stored date is a calendar day, so its day is taken as it is; converting a UTC
        // midnight value to local time would move it to the day before west of UTC.
        var startPicker = new DatePicker { Date = (startDate ?? DateTime.Today).Date, Format = "d MMM yyyy" };
        // With only a start date stored, the end defaults to that start, so the range opens as a
        // single day rather than ending before it starts.
        var endPicker = new DatePicker { Date = (endDate ?? startDate ?? DateTime.Today).Date, Format = "d MMM yyyy" };
        var dates = new Grid { ColumnSpacing = 12, IsVisible = hasPeriod };
        dates.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        dates.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        var startBlock = new VerticalStackLayout { Spacing = 4 };
        startBlock.Add(new Label { Text = T("period_start"), FontSize = 12, TextColor = Brand.TextSecondary });
        startBlock.Add(WrapInput(startPicker));
        var endBlock = new VerticalStackLayout { Spacing = 4 };
        endBlock.Add(new Label { Text = T("period_end"), FontSize = 12, TextColor = Brand.TextSecondary });
        endBlock.Add(WrapInput(endPicker));
        dates.Add(startBlock, 0, 0);
        dates.Add(endBlock, 1, 0);
        // Unchecking only hides the pickers; their dates are kept and reappear when the box is
        // checked again.
        periodBox.CheckedChanged += (_, e) => dates.IsVisible = e.Value;

        // A single label for the range error, kept hidden until the check below fails.
        var periodError = new Label { FontSize = 12, TextColor = Brand.Danger, IsVisible = false };

        // Optional budget, formatted with the current culture's decimal separator.
        var budgetField = new InputField
        {
            Label = T("budget_optional"),
            Text = budget is null ? string.Empty : budget.Value.ToString("0.##", _loc.Culture),
            Placeholder = "0", Keyboard = Keyboard.Numeric, HelpText = T("budget_hint"),
            Icon = "\uE204", MaxLength = 12
        };

        // The order of these adds is the order shown on screen.
        var body = new VerticalStackLayout { Spacing = 16 };
        body.Add(nameField);
        body.Add(descriptionField);
        body.Add(kindBlock);
        body.Add(currencyBlock);
        body.Add(periodRow);
        body.Add(dates);
        body.Add(periodError);
        body.Add(budgetField);

        // Written by the save callback and read after the dialog closes, so the returned budget is
        // the value that passed validation.
        decimal? parsedBudget = null;
        var page = new DialogPage(title, null, DialogKind.None, body, new[]
        {
            new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
            new DialogButton("save", confirmText, DialogButtonRole.Primary, () =>
            {
                // Errors from the previous attempt are cleared first, so only the failures of this
                // attempt are shown.
                nameField.ErrorText = string.Empty;
                budgetField.ErrorText = string.Empty;
                periodError.IsVisible = false;

                if (string.IsNullOrWhiteSpace(nameField.Text))
                {
                    nameField.ErrorText = T("field_required");
                    return Task.FromResult(false);
                }
                // The range is checked only while the box is ticked; an equal start and end
                // passes, only an end earlier than the start is refused.
                if (periodBox.IsChecked && endPicker.Date is { } e && startPicker.Date is { } s && e < s)
                {
                    periodError.Text = T("period_end_before_start");
                    periodError.IsVisible = true;
                    return Task.FromResult(false);
                }
                // Reset on every attempt so a value parsed earlier does not survive after the
                // field has been emptied.
                parsedBudget = null;
                if (!string.IsNullOrWhiteSpace(budgetField.Text))
                {
                    // An empty field means no budget; zero is accepted, while a negative or
                    // unparsable amount keeps the dialog open with an error.
                    if (!AmountParser.TryParse(budgetField.Text, out var value) || value < 0)
                    {
                        budgetField.ErrorText = T("amount_invalid");
                        return Task.FromResult(false);
                    }
                    parsedBudget = value;
                }
                return Task.FromResult(true);
            })
        }, closeOnBackdrop: true, showClose: true, maxWidth: 480);

        FocusOnAppear(page, nameField);
        var result = await _dialogs.ShowAsync(page);
        // Cancel, the close button and a backdrop tap all return something other than "save",
        // giving null.
        if (result != "save") return null;

        // Local calendar days travel as UTC dates.
        var groupCurrency = picker.SelectedIndex >= 0 ? currencies[picker.SelectedIndex].Code : _loc.CurrentCurrency;
        var groupName = nameField.Text.Trim();
        var groupDescription = string.IsNullOrWhiteSpace(descriptionField.Text) ? null : descriptionField.Text.Trim();
        // Math.Max guards against an unselected picker (-1) by using the first kind.
        var groupKind = kinds[Math.Max(0, kindPicker.SelectedIndex)];
        // When the box is unchecked both dates come back null even if the group had a period, so
        // saving removes it.
        var start = periodBox.IsChecked ? (DateTime?)AsUtcDate(startPicker.Date ?? DateTime.Today) : null;
        var end = periodBox.IsChecked ? (DateTime?)AsUtcDate(endPicker.Date ?? DateTime.Today) : null;

        // The name is trimmed and a blank description becomes null rather than an empty string.
        return new GroupFormResult(groupName, groupDescription, groupCurrency, groupKind, start, end, parsedBudget);
    }

    /// <summary>
    /// Join a group by its invite code. Returns the joined group, or <c>null</c> when cancelled or
    /// when the code is unknown / the group is full (the error is shown inside the dialog).
    /// </summary>
    public async Task<GroupDto?> JoinGroupAsync()
    {
        // Set by the join callback and returned only when the dialog closed through the join
        // button.
        GroupDto? joined = null;
        var codeField = new InputField
        {
            Label = T("invite_code"),
            Placeholder = "ABC123",
            Icon = "\uE4A8",
            MaxLength = 32
        };

        var page = new DialogPage(T("join_group"), T("join_group_hint"), DialogKind.None, codeField,
            new[]
            {
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("join", T("join_group_cta"), DialogButtonRole.Primary, async () =>
                {
                    codeField.ErrorText = string.Empty;
                    // Text can be null, so it falls back to an empty string before the length
                    // check.
                    var code = codeField.Text?.Trim() ?? string.Empty;
                    if (code.Length == 0)
                    {
                        codeField.ErrorText = T("field_required");
                        return false;
                    }

                    // A claim invite is confirmed before joining.
                    var preview = await _api.GetAsync<InvitePreviewDto>("groups/invite-preview/" + Uri.EscapeDataString(code));
                    if (preview?.Kind == "claim")
                    {
                        // Someone already in the group cannot claim the spot; the message names
                        // the participant from the preview.
                        if (preview.AlreadyMember)
                        {
                            codeField.ErrorText = string.Format(T("claim_already_member"), preview.ParticipantName);
                            return false;
                        }
                        // Declining the confirmation keeps the dialog open without an error.
                        if (!await ConfirmClaimAsync(preview)) return false;
                    }

                    // A group invite with open spots asks whether the person takes one of them
                    // or joins as someone new.
                    Guid? spot = null;
                    if (preview?.Kind == "group" && !preview.AlreadyMember && preview.OpenSpots?.Count > 0)
                    {
                        // Each open spot's option id is its participant Guid as text; a final
                        // "new" option lets the person join as a new participant.
                        var options = preview.OpenSpots
                            .Select(o => new DialogOption(o.ParticipantId.ToString(), o.Name, "\uE19F", false))
                            .ToList();
                        options.Add(new DialogOption("new", T("join_spots_none"), "\uE1A2", false));
                        var choice = await _dialogs.ChooseAsync(T("join_spots_title"), options, T("join_spots_lead"));
                        // Dismissing the chooser cancels this attempt but leaves the join dialog
                        // open.
                        if (choice is null) return false;
                        // "new" does not parse as a Guid, so spot stays null and the request joins
                        // as a new participant.
                        if (Guid.TryParse(choice, out var picked)) spot = picked;
                    }

                    joined = await _api.PostAsync<JoinGroupRequest, GroupDto>("groups/join", new JoinGroupRequest(code, spot));
                    // LastErrorCode is read straight after the post so it describes this request.
                    if (joined is null &&
                        _api.LastErrorCode is "spot_taken" or "claim_not_allowed")
                    {
                        // The chosen spot was taken or may not be claimed since the preview was read.
                        codeField.ErrorText = T(_api.LastErrorCode == "spot_taken"
                            ? "join_spot_taken" : "join_spot_not_allowed");
                        return false;
                    }
                    if (joined is null)
                    {
                        // Prefer the server's own message over assuming the code is wrong.
                        codeField.ErrorText = _api.LastErrorCode == "limit_members"
                            ? PlanLimits.LimitText(_loc, "limit_members")
                            : _api.LastError ?? T("invite_code_invalid");
                        return false;
                    }
                    return true;
                })
            }, closeOnBackdrop: true, showClose: true, maxWidth: 480);

        // The return key goes through the join button, so it runs the same validation and request.
        codeField.ReturnCommand = new Command(() => page.InvokeAsync("join"));
        FocusOnAppear(page, codeField);
        var result = await _dialogs.ShowAsync(page);
        return result == "join" ? joined : null;
    }

    /// <summary>Ask for a password reset link to be sent to the account's email address.</summary>
    public async Task ForgotPasswordAsync(string? email)
    {
        var emailField = new InputField
        {
            Text = email ?? string.Empty, Label = T("email"), Placeholder = T("email_placeholder"),
            Keyboard = Keyboard.Email, Icon = "\uE113"
        };

        var page = new DialogPage(T("forgot_password_title"), T("forgot_password_hint"), DialogKind.None, emailField,
            new[]
            {
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("send", T("forgot_password_send"), DialogButtonRole.Primary, async () =>
                {
                    emailField.ErrorText = string.Empty;

                    // The address is trimmed before validation, and the trimmed value is what gets
                    // sent.
                    var address = emailField.Text?.Trim() ?? string.Empty;
                    if (!EmailAddressRules.IsValid(address))
                    {
                        emailField.ErrorText = T("email_invalid");
                        return false;
                    }

                    // The response body is ignored; the outcome is judged only from the service's
                    // state afterwards.
                    await _api.PostAsync<ForgotPasswordRequest, object>("auth/forgot-password",
                        new ForgotPasswordRequest(address));
                    // Network failures are checked first so they get the connection message rather
                    // than a status-based one.
                    if (_api.LastFailureWasNetwork) { emailField.ErrorText = T("error_connection"); return false; }

                    // A failure status is reported; on rate limiting the server's own text is shown.
                    if (_api.LastStatusCode is { } status)
                    {
                        // Any non-null status is treated as a failure here; a 429 shows the
                        // server's text when there is one, everything else the generic error.
                        emailField.ErrorText = status == 429 && _api.LastError is not null
                            ? _api.LastError : T("error_generic");
                        return false;
                    }
                    return true;
                })
            }, closeOnBackdrop: true, showClose: true, maxWidth: 480);

        emailField.ReturnCommand = new Command(() => page.InvokeAsync("send"));
        FocusOnAppear(page, emailField);

        var result = await _dialogs.ShowAsync(page);
        // The confirmation alert appears only after a successful send; cancelling shows nothing.
        if (result == "send") await _dialogs.AlertAsync(T("forgot_password_sent_title"), T("forgot_password_sent_body"), DialogKind.Success);
    }

    /// <summary>Show a group's invite code for sharing. Returns true when "Regenerate" was chosen.</summary>
    public async Task<bool> ShowInviteCodeAsync(string code, bool canRegenerate, string? groupName = null)
    {
        var body = new VerticalStackLayout { Spacing = 12 };
        // The code itself is always shown as a copyable row.
        body.Add(CopyRow(code, true));

        // Without a group name the dialog shows only the code, with no share row and no QR block.
        if (groupName is not null)
        {
            // The QR code carries the invite link; showing it is counted as a shared invitation.
            body.Add(InviteShareRow(groupName, code));
            // The QR encodes the invite URL built for the current language with "qr" as its source
            // value.
            var inviteQr = QrBlock(PaymentQr.Create(ShareHelper.InviteUrl(code, _loc.CurrentLanguage, "qr")),
                T("qr_invite_hint"), T("qr_invite_alt"), 200);
            body.Add(inviteQr);
            // Counted when the dialog is built, before it is shown, so every opening with a group
            // name adds one.
            ShareHelper.Count(_api, "invite", "qr");
        }

        // Regenerate is added before Done so it appears first, and only when the caller allows it.
        var buttons = new List<DialogButton>();
        if (canRegenerate)
            buttons.Add(new DialogButton("regenerate", T("regenerate_code"), DialogButtonRole.Tertiary));
        buttons.Add(new DialogButton("ok", T("done"), DialogButtonRole.Primary));

        var page = new DialogPage(T("invite_code"), T("invite_code_hint"), DialogKind.None,
            body, buttons, closeOnBackdrop: true, showClose: true, maxWidth: 480);
        var result = await _dialogs.ShowAsync(page);
        // Done, the close button and a backdrop tap all return false; only Regenerate returns
        // true.
        return result == "regenerate";
    }

    /// <summary>
    /// Manage a group's custom categories: add new ones and remove custom ones that
    /// are not used by any expense. Returns <c>true</c> when the list changed.
    /// </summary>
    public async Task<bool> ManageCategoriesAsync(Guid groupId)
    {
        // Set by both the add and the delete handlers and returned once the dialog closes.
        var changed = false;
        var list = new VerticalStackLayout { Spacing = 4 };
        var addField = new InputField
        {
            Placeholder = T("new_category_placeholder"), Icon = "\uE183", MaxLength = PlanLimits.MaxCategoryNameLength
        };
        var addButton = new Button { Text = T("add") };
        ApplyStyle(addButton, "SecondaryButton");

        // The button and the return key share one handler, so both add the same way.
        addButton.Clicked += (_, _) => AddCategoryIfValid();
        addField.ReturnCommand = new Command(AddCategoryIfValid);

        var addRow = new Grid { ColumnSpacing = 8 };
        addRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        addRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        addRow.Add(addField, 0, 0);
        addRow.Add(addButton, 1, 0);
        addButton.VerticalOptions = LayoutOptions.Start;
        addButton.Margin = new Thickness(0, 2, 0, 0);

        var body = new VerticalStackLayout { Spacing = 16 };
        body.Add(addRow);
        body.Add(list);

        // The first load runs before the page is shown, so the dialog opens with the list or its
        // empty state already in place.
        await RefreshAsync();

        var page = new DialogPage(T("manage_categories"), T("manage_categories_hint"), DialogKind.None,
            body, new[]
            {
                new DialogButton("ok", T("done"), DialogButtonRole.Primary)
            }, closeOnBackdrop: true, showClose: true, maxWidth: 520);

        // The returned button id is not needed: each add or delete is sent to the server at once,
        // so closing has nothing left to save.
        await _dialogs.ShowAsync(page);
        return changed;

        // Declared async void because it is an event and command handler; nothing awaits it, so
        // its work finishes independently of the dialog.
        async void AddCategoryIfValid()
        {
            var value = addField.Text?.Trim();
            // A blank name is ignored without showing an error.
            if (string.IsNullOrWhiteSpace(value)) return;

            var dto = await _api.PostAsync<CreateCategoryRequest, ExpenseCategoryDto>(
                "groups/" + groupId + "/categories", new CreateCategoryRequest(value));
            if (dto is null)
            {
                // The error text comes from the service's last failure, with a fallback text and
                // the name length limit passed in.
                addField.ErrorText = _api.LastFailureMessage(T("group_categories_save_failed"), PlanLimits.MaxCategoryNameLength, _loc);
                return;
            }

            // The field is cleared only after a successful create, so a failed name stays in place
            // for editing.
            addField.ErrorText = string.Empty;
            addField.Text = string.Empty;
            changed = true;
            await RefreshAsync();
        }

        async Task RefreshAsync()
        {
            // The rows are cleared before the request, so the list stays empty while loading, and
            // a failed load shows the same empty-state label as a group with no categories. They
            // are cleared again after it, so rows an overlapping refresh added are not doubled.
            list.Children.Clear();
            // A failed request yields null, which falls into the empty-state branch below.
            var categories = await _api.GetAsync<List<ExpenseCategoryDto>>("groups/" + groupId + "/categories");
            list.Children.Clear();
            if (categories is null || categories.Count == 0)
            {
                list.Children.Add(new Label
                {
                    Text = T("group_categories"),
                    FontFamily = FontFamilies.Regular,
                    FontSize = 13,
                    TextColor = Brand.TextSecondary
                });
                return;
            }

            foreach (var category in categories)
                list.Children.Add(CategoryRow(category));
        }

        // Builds one row per category; each delete button captures its own category, so the
        // handler always acts on that row's entry.
        View CategoryRow(ExpenseCategoryDto category)
        {
            var row = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Thickness(0, 6),
                VerticalOptions = LayoutOptions.Center
            };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var text = new Label
            {
                Text = CategoryLabels.Localize(_loc, category.Name),
                FontFamily = FontFamilies.Medium,
                FontSize = 15,
                TextColor = Brand.DeepTeal,
                VerticalOptions = LayoutOptions.Center,
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            var action = new Button
            {
                Text = IconFont.Remove,
                FontFamily = FontFamilies.Icons,
                FontSize = 14
            };
            // Both styles are applied in turn, and the background set afterwards overrides
            // whatever they set.
            ApplyStyle(action, "DangerButton"); ApplyStyle(action, "IconButton");
            action.BackgroundColor = Brand.CoralTint;
            SemanticProperties.SetDescription(action, $"{T("delete_category")} {category.Name}");
            action.Clicked += async (_, _) =>
            {
                // Nothing is sent unless the destructive confirmation is accepted.
                if (!await _dialogs.ConfirmAsync(T("delete_category"),
                        string.Format(T("delete_category_body"), category.Name),
                        T("delete_category"), T("cancel"), destructive: true))
                    return;

                var response = await _api.DeleteAsync("groups/" + groupId + "/categories/" + category.Id);
                // A network failure is reported before the false result is looked at, so it gets
                // the connection message instead of the delete-failed one.
                if (_api.LastFailureWasNetwork)
                {
                    await _dialogs.AlertAsync(T("error_title"), T("error_connection"), DialogKind.Error);
                    return;
                }
                if (!response)
                {
                    await _dialogs.AlertAsync(T("delete_category"), T("delete_category_failed"), DialogKind.Error);
                    return;
                }
                // The list is reloaded from the server rather than removing the row locally.
                changed = true;
                await RefreshAsync();
            };

            row.Add(text, 0);
            row.Add(action, 1);
            return row;
        }
    }
}
