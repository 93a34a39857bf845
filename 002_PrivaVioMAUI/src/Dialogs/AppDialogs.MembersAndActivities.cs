/*
 * Builds the dialogs and dialog pieces for group members, activities and expense disputes: a
 * payment request or reminder block, QR image sharing, member status, split weight, role and
 * ownership changes, an activity summary, and a dispute form. Each member-changing method first
 * asks through `_dialogs`. It returns false when the user backs out or picks the current value,
 * then sends one PUT or POST through `_api`. A null result counts as failure and shows
 * `_api.LastError`. Small shared helpers style buttons, focus inputs on page appearance, pin dates
 * to UTC noon and format money through `_loc`.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;
using PrivaVio.Core.Services;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using QRCoder;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs
{
    /// A payment request for a debt the starter owes, or, when onBehalf, a debt the starter
    /// is collecting on someone's behalf. After the first request it turns into a reminder,
    /// with a hint while the last one is less than a week old.
    private View PaymentRequestBlock(Guid groupId, string groupName,
        string currency, SettlementSuggestionDto suggestion, bool onBehalf)
    {
        // The key joins group, debtor and creditor, so each pair in each group keeps its own
        // last-reminder time. The same key is later passed to MarkReminder, which is how the next
        // build of this block switches to reminder wording.
        var reminderKey = $"{groupId}_{suggestion.FromUserId}_{suggestion.ToUserId}";
        var lastReminder = ShareHelper.LastReminder(reminderKey);
        var amount = _loc.FormatMoney(suggestion.Amount, currency);
        // Three texts are possible. With no earlier reminder and onBehalf, the "for" text gets the
        // creditor name as a fourth argument. With no earlier reminder and not onBehalf, the plain
        // request text is used. After any earlier reminder, the reminder text is used whatever
        // onBehalf is.
        var text = lastReminder is null
            ? onBehalf
                ? string.Format(T("share_request_text_for"), suggestion.FromUserName, amount, groupName, suggestion.ToUserName)
                : string.Format(T("share_request_text"), suggestion.FromUserName, amount, groupName)
            : string.Format(T("share_reminder_text"), suggestion.FromUserName, amount, groupName);

        var block = new VerticalStackLayout { Spacing = 8 };
        block.Add(new Label { Text = T("share_request"), FontFamily = "InterMedium", FontSize = 14, TextColor = Brand.DeepTeal });
        // The hint appears only while the stored time is under seven days behind DateTime.UtcNow;
        // for example, three days ago shows it and eight days ago does not.
        if (lastReminder is { } last && DateTime.UtcNow - last < TimeSpan.FromDays(7))
            block.Add(SmallHint(T("share_reminder_recent")));
        // The fourth argument is a callback that records the reminder under reminderKey.
        block.Add(ShareRow(
            lastReminder is null ? "payment" : "reminder",
            text,
            _ => $"https://expenses.example/app/#/g/{groupId}/balances",
            () => ShareHelper.MarkReminder(reminderKey),
            null));
        return block;
    }

    /// Saves the link's QR image to the cache folder and shares it as a PNG.
    private async Task ShareQrImageAsync(string payload, string name)
    {
        try
        {
            // Both the QRCoder generator and the QR data are disposable and are released when the
            // try block ends. The third argument of CreateQrCode forces UTF-8 encoding of the
            // payload, with medium error correction.
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, true);
            // The argument is the pixel size of each QR module, so the PNG grows with the
            // payload's module count.
            var png = new PngByteQRCode(data).GetGraphic(12);
            // Every character the platform rejects in file names becomes an underscore. For
            // example, "a/b" becomes "a_b" wherever '/' is invalid.
            var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The path depends only on the sanitized name, so sharing the same name again
            // overwrites the earlier cached PNG.
            var path = Path.Combine(FileSystem.CacheDirectory, $"PrivaVio-{safe}.png");
            await File.WriteAllBytesAsync(path, png);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = T("save_qr"),
                File = new ShareFile(path, "image/png"),
            });
            // The share is counted only after RequestAsync returns without throwing.
            ShareHelper.Count(_api, "payment", "share");
        }
        catch (Exception ex)
        {
            // Any failure while generating, writing or sharing is logged and reported as a generic
            // warning. It is never rethrown to the caller.
            CrashLog.Write(ex);
            await _dialogs.AlertAsync(T("save_qr"), T("error_generic"), DialogKind.Warning);
        }
    }

    /// <summary>
    /// The description serves both as the screen-reader text and as the tooltip, so one string
    /// covers both.
    /// </summary>
    private static Button IconButton(string glyph, string description)
    {
        var button = new Button { Text = glyph };
        ApplyStyle(button, "IconButton");
        button.WidthRequest = 36;
        button.HeightRequest = 36;
        button.FontSize = 17;
        button.TextColor = Brand.DeepTeal;
        Microsoft.Maui.Controls.SemanticProperties.SetDescription(button, description);
        ToolTipProperties.SetText(button, description);
        return button;
    }

    /// <summary>
    /// Leaves the element's style untouched when there is no current application, the key is
    /// missing, or the resource is not a Style.
    /// </summary>
    private static void ApplyStyle(VisualElement element, string key)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var value) == true
            && value is Style style)
            element.Style = style;
    }

    /// <summary>
    /// Keeps the calendar day, moves the time to 12:00 and marks it UTC without converting. For
    /// example, a day at 23:30 local becomes that same day at 12:00 UTC, so any offset within 12
    /// hours of UTC still shows the same day.
    /// </summary>
    internal static DateTime AsUtcDate(DateTime day)
        => DateTime.SpecifyKind(day.Date.AddHours(12), DateTimeKind.Utc);

    /// <summary>
    /// A handler is added on every call and never removed, so each appearance of the page waits 220
    /// ms on the main thread and then focuses the field again.
    /// </summary>
    private static void FocusOnAppear(Page page, InputField field)
    {
        page.Appearing += (_, _) => MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(220);
            field.Focus();
        });
    }

    private string Money(decimal amount, string currency) => _loc.FormatMoney(amount, currency);

    /// <summary>
    /// Returns true only when the server accepted a changed status. A dismissed chooser (null) or
    /// the current status sends nothing.
    /// </summary>
    public async Task<bool> MemberStatusAsync(Guid groupId, GroupMemberDto member)
    {
        var choice = await _dialogs.ChooseAsync(
            string.Format(T("member_status_title"), member.DisplayName),
            new[]
            {
                new DialogOption("active", T("member_status_active"), "\uE226", false,
                    T("member_status_active_hint")),
                new DialogOption("away", T("member_status_away"), "\uE067", false,
                    T("member_status_away_hint")),
                new DialogOption("left", T("member_status_left"), "\uE3DA", false,
                    T("member_status_left_hint")),
            },
            T("member_status_body"));
        if (choice is null || choice == member.Status)
            return false;

        // A null response is treated as failure, and the API's last error is shown.
        var updated = await _api.PutAsync<UpdateMemberRequest, GroupMemberDto>(
            $"groups/{groupId}/members/{member.UserId}",
            new UpdateMemberRequest(Status: choice));
        if (updated is not null)
            return true;

        await _dialogs.ErrorAsync(_api.LastError);
        return false;
    }

    /// <summary>
    /// The prompt's validator rejects text that fails to parse or fails SplitWeights.IsValid,
    /// showing split_weight_invalid. The returned text is parsed again, because the prompt yields a
    /// string.
    /// </summary>
    public async Task<bool> MemberSplitWeightAsync(Guid groupId, GroupMemberDto member)
    {
        var text = await _dialogs.PromptAsync(
            string.Format(T("split_weight_title"), member.DisplayName),
            T("split_weight"),
            T("split_weight_body"),
            initialValue: SplitWeightText(member.SplitWeight),
            keyboard: Keyboard.Numeric,
            confirmText: T("save"),
            validate: value => AmountParser.TryParse(value, out var parsed)
                && SplitWeights.IsValid(parsed) ? null : T("split_weight_invalid"),
            icon: "\uE212");
        // Cancel, unparseable text or an unchanged weight returns false without a request.
        if (text is null
            || !AmountParser.TryParse(text, out var weight)
            || weight == member.SplitWeight)
            return false;

        var updated = await _api.PutAsync<UpdateMemberRequest, GroupMemberDto>(
            $"groups/{groupId}/members/{member.UserId}",
            new UpdateMemberRequest(SplitWeight: weight));
        if (updated is not null)
            return true;

        await _dialogs.ErrorAsync(_api.LastError);
        return false;
    }

    /// <summary>
    /// Formats with at most two decimals in the app culture: 2 gives "2", 1.5 gives "1.5" (or
    /// "1,5"), 0.333 gives "0.33".
    /// </summary>
    public string SplitWeightText(decimal weight)
        => weight.ToString("0.##", _loc.Culture);

    /// Promotes or demotes a member.
    public async Task<bool> MemberRoleAsync(Guid groupId, GroupMemberDto member)
    {
        // Any role other than exactly "Admin" is treated as non-admin, so the dialog offers
        // promotion. An admin is offered demotion to "Member".
        var makeAdmin = member.Role != "Admin";
        var ok = await _dialogs.ConfirmAsync(
            makeAdmin ? T("member_make_admin") : T("member_remove_admin"),
            string.Format(makeAdmin ? T("member_make_admin_body") : T("member_remove_admin_body"),
                member.DisplayName),
            makeAdmin ? T("member_make_admin") : T("member_remove_admin"));
        if (!ok)
            return false;

        var updated = await _api.PutAsync<UpdateMemberRequest, GroupMemberDto>(
            $"groups/{groupId}/members/{member.UserId}",
            new UpdateMemberRequest(Role: makeAdmin ? "Admin" : "Member"));
        if (updated is not null)
            return true;

        await _dialogs.ErrorAsync(_api.LastError);
        return false;
    }

    /// Hands the group over to a member.
    public async Task<bool> TransferOwnershipAsync(Guid groupId, GroupMemberDto member)
    {
        var ok = await _dialogs.ConfirmAsync(T("transfer_ownership"),
            string.Format(T("transfer_ownership_body"), member.DisplayName),
            T("transfer_ownership"), kind: DialogKind.Warning);
        if (!ok)
            return false;

        // The response body is read as object, so any non-null result counts as success.
        var result = await _api.PostAsync<TransferOwnershipRequest, object>(
            $"groups/{groupId}/transfer-ownership",
            new TransferOwnershipRequest(member.UserId));
        if (result is not null)
            return true;

        await _dialogs.ErrorAsync(_api.LastError);
        return false;
    }

    /// <summary>
    /// Returns null when the summary fails to load. Otherwise it returns the button id chosen in
    /// the summary dialog or, after "more", the id from the follow-up chooser.
    /// </summary>
    public async Task<string?> ActivitySummaryAsync(Guid groupId, Guid activityId,
        bool canEdit, bool groupActive)
    {
        var summary = await _api.GetAsync<ActivitySummaryDto>($"groups/{groupId}/activities/{activityId}");
        if (summary is null)
        {
            await _dialogs.ErrorAsync(_api.LastError);
            return null;
        }

        var activity = summary.Activity;
        var cur = summary.Currency;
        var body = new VerticalStackLayout { Spacing = 14 };

        // Two equal columns hold the total and the expense count side by side.
        var kpis = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
        };
        kpis.Add(Kpi(T("total"), Money(activity.Total, cur)), 0, 0);
        kpis.Add(Kpi(T("expenses"), activity.ExpenseCount.ToString()), 1, 0);
        body.Add(kpis);

        if (!string.IsNullOrWhiteSpace(activity.Notes))
            body.Add(new Label { Text = activity.Notes, FontSize = 13,
                TextColor = Brand.TextSecondary });

        body.Add(FieldLabel(T("activity_per_person")));
        var people = new VerticalStackLayout { Spacing = 8 };
        foreach (var person in summary.People)
        {
            var row = new Grid
            {
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            row.Add(new VerticalStackLayout
            {
                Spacing = 0,
                Children =
                {
                    new Label { Text = person.Name, FontFamily = "InterMedium",
                        FontSize = 14, TextColor = Brand.Charcoal },
                    new Label { Text = string.Format(T("activity_paid_share"),
                            Money(person.Paid, cur), Money(person.Share, cur)),
                        FontSize = 12, TextColor = Brand.TextSecondary },
                },
            }, 0, 0);
            // Nets within 0.005 of zero show as zero money in grey, so rounding remnants never
            // read as debts. For example, 0.004 shows as zero, while -12.5 shows "-" and
            // Money(12.5) in the danger colour.
            var net = person.Net;
            row.Add(new Label
            {
                Text = Math.Abs(net) < 0.005m ? Money(0, cur)
                    : (net > 0 ? "+" : "-") + Money(Math.Abs(net), cur),
                FontFamily = "InterSemiBold",
                FontSize = 14,
                TextColor = net < -0.005m ? Brand.Danger
                    : net > 0.005m ? Brand.SuccessText : Brand.TextSecondary,
                VerticalOptions = LayoutOptions.Center,
            }, 1, 0);
            people.Add(row);
        }
        // With no people the section still appears, showing only the no-expenses hint.
        if (summary.People.Count == 0)
            people.Add(SmallHint(T("activity_no_expenses")));
        body.Add(people);

        if (summary.Expenses.Count > 0)
        {
            body.Add(FieldLabel(T("expenses")));
            var expenses = new VerticalStackLayout { Spacing = 6 };
            foreach (var expense in summary.Expenses)
            {
                var row = new Grid
                {
                    ColumnSpacing = 10,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                    },
                };
                row.Add(new VerticalStackLayout
                {
                    Spacing = 0,
                    Children =
                    {
                        new Label { Text = expense.Description, FontSize = 14,
                            TextColor = Brand.Charcoal },
                        new Label { Text = string.Format(T("paid_by_person"), expense.PaidByUserName)
                                + " · " + _loc.FormatDate(expense.ExpenseDate),
                            FontSize = 12, TextColor = Brand.TextSecondary },
                    },
                }, 0, 0);
                row.Add(new Label { Text = Money(expense.Amount, cur), FontFamily = "InterSemiBold",
                    FontSize = 14, VerticalOptions = LayoutOptions.Center }, 1, 0);
                expenses.Add(row);
            }
            // The expense list scrolls inside the dialog once it passes 240 units tall.
            body.Add(new ScrollView { Content = expenses, MaximumHeightRequest = 240 });
        }

        // Print is always offered; "more" and "add" appear only for an active group.
        var buttons = new List<DialogButton>
        {
            new("print", T("print"), DialogButtonRole.Secondary),
        };
        if (groupActive)
        {
            buttons.Add(new DialogButton("more", T("more_actions"), DialogButtonRole.Tertiary));
            buttons.Add(new DialogButton("add", T("add_expense"), DialogButtonRole.Primary));
        }

        // The date is appended to the title only when the activity has one.
        var title = activity.Date is { } date
            ? $"{activity.Name} · {_loc.FormatDate(date)}"
            : activity.Name;
        var choice = await _dialogs.ShowAsync(new DialogPage(
            title, null, DialogKind.None, body, buttons, maxWidth: 560));

        // Any choice other than "more" is returned as it is, including print, add or whatever
        // ShowAsync yields on dismissal.
        if (choice != "more")
            return choice;
        var options = new List<DialogOption>
        {
            new("share", T("guest_link_share"), "\uE4A8", false, T("guest_link_activity_hint")),
        };
        // Edit and delete are offered only when canEdit is set. Sharing is offered to everyone who
        // reaches this menu.
        if (canEdit)
        {
            options.Add(new DialogOption("edit", T("activity_edit"), "\uE1F9", false, null));
            options.Add(new DialogOption("delete", T("activity_delete"), "\uE18E", true,
                T("activity_delete_hint")));
        }
        return await _dialogs.ChooseAsync(activity.Name, options);
    }

    /// <summary>
    /// Wraps a small caption and a large value in a rounded, bordered card, as used for the
    /// activity's total and expense count.
    /// </summary>
    private static View Kpi(string label, string value)
    {
        var stack = new VerticalStackLayout { Spacing = 2 };
        stack.Add(new Label { Text = label, FontSize = 12, TextColor = Brand.TextSecondary });
        stack.Add(new Label { Text = value, FontFamily = "PoppinsSemiBold", FontSize = 20,
            TextColor = Brand.Charcoal });
        return new Border
        {
            BackgroundColor = Brand.OffWhite,
            Stroke = new SolidColorBrush(Brand.LightGrey),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                { CornerRadius = 8 },
            Padding = new Thickness(12, 10),
            Content = stack,
        };
    }

    /// Asks for a reason and an optional message; the "other" reason needs a message.
    public async Task<bool> ReportProblemAsync(ExpenseSummaryDto expense, string amountText)
    {
        // The picker items follow this list's order, so the selected index maps straight back to a
        // reason key.
        var reasons = DisputeReason.All.ToList();
        var picker = new Picker
        {
            ItemsSource = reasons.Select(r => T("dispute_reason_" + r)).ToList(),
            SelectedIndex = 0,
        };
        Microsoft.Maui.Controls.SemanticProperties.SetDescription(picker, T("dispute_reason"));

        // MaxLength caps the message at DisputeRules.MaxMessageLength characters as it is typed.
        var message = new Editor
        {
            Placeholder = T("dispute_message_placeholder"),
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 72,
            MaxLength = DisputeRules.MaxMessageLength,
        };
        var error = new Label
        {
            FontSize = 12,
            TextColor = Brand.Danger,
            IsVisible = false,
        };

        var body = new VerticalStackLayout { Spacing = 12 };
        body.Add(DetailsView.Create(new[]
        {
            (T("description"), expense.Description),
            (T("amount"), amountText),
            (T("paid_by"), expense.PaidByUserName),
        }));
        body.Add(FieldLabel(T("dispute_reason")));
        body.Add(WrapInput(picker));
        body.Add(FieldLabel(T("dispute_message")));
        body.Add(WrapInput(message));
        body.Add(error);
        body.Add(SmallHint(T("dispute_hint")));

        var page = new DialogPage(
            T("dispute_title"),
            T("dispute_intro"),
            DialogKind.None,
            body,
            new[]
            {
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("send", T("dispute_send"), DialogButtonRole.Primary, async () =>
                {
                    // Runs when Send is pressed. It returns false with the error label shown on a
                    // validation or server failure, and true once the dispute is created. The
                    // error is hidden first, so a stale message never stays after a retry.
                    error.IsVisible = false;
                    // Math.Max turns a missing selection (-1) into the first reason.
                    var reason = reasons[Math.Max(0, picker.SelectedIndex)];
                    // Only the "other" reason requires a message; a blank or whitespace-only
                    // message blocks sending.
                    if (reason == "other" && string.IsNullOrWhiteSpace(message.Text))
                    {
                        error.Text = T("dispute_explain_other");
                        error.IsVisible = true;
                        return false;
                    }
                    var request = new CreateDisputeRequest(reason,
                        string.IsNullOrWhiteSpace(message.Text) ? null : message.Text.Trim());
                    var result = await _api.PostAsync<CreateDisputeRequest, DisputeDto>(
                        $"expenses/{expense.Id}/disputes", request);
                    if (result is null)
                    {
                        // Falls back to the generic error when the API gave no message.
                        error.Text = _api.LastError ?? T("error_generic");
                        error.IsVisible = true;
                        return false;
                    }
                    return true;
                }),
            }, maxWidth: 520);

        // Only a "send" result leads to the success alert and true; cancel or dismissal returns
        // false.
        if (await _dialogs.ShowAsync(page) != "send")
            return false;

        await _dialogs.AlertAsync(T("dispute_sent_title"), T("dispute_sent_body"), DialogKind.Success);
        return true;
    }
}
