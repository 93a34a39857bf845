/*
 * Builds the payment dialogs: RecordPaymentAsync assembles the parties row, an amount field and a
 * live effect label. For the payer it adds the payee's bank details, pay link and euro QR code;
 * for the receiver it adds a payment request block. It then shows the page through _dialogs and
 * posts a settlement when the record button is pressed. Whether the user is the payer decides both
 * which details are fetched from _api and which blocks appear. The smaller builders (PartiesRow,
 * WrapInput, CopyRow, ShareRow, QrBlock) return plain views that the dialogs compose.
 * ShareStatusAsync turns a list of settlement suggestions into shareable text with a share row.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Services;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs
{
    public async Task<bool> RecordPaymentAsync(
        Guid groupId,
        string groupName,
        string currency,
        SettlementSuggestionDto suggestion,
        Guid me,
        ImageSource? fromPhoto = null,
        ImageSource? toPhoto = null,
        bool? payerSide = null,
        string? onBehalfOf = null)
    {
        // An explicit payerSide wins; otherwise the current user is the payer when they are the
        // suggestion's sender, so me equal to FromUserId gives true.
        var isPayer = payerSide ?? suggestion.FromUserId == me;
        var culture = _loc.Culture;
        var symbol = _loc.CurrencySymbol(currency);
        var remittance = "PrivaVio - " + groupName;
        PayeeDetailsDto? payee = null;

        if (isPayer)
        {
            // Payee details are fetched only on the payer side, so payee stays null for the
            // receiver and every later payee check falls through there.
            payee = await _api.GetAsync<PayeeDetailsDto>($"settlements/group/{groupId}/payee/{suggestion.ToUserId}");
        }
        // When the details carry a PaidViaName, the payee's display name is appended, giving
        // "PrivaVio - <group> - <name>"; this one remittance string feeds the reference label, the
        // copy buttons and the QR payload.
        if (payee?.PaidViaName != null)
            remittance += " - " + payee.DisplayName;

        // The field starts with the suggested amount as two decimals in the current culture, so
        // 12.5 shows as "12.50" or "12,50" depending on the decimal separator.
        var amountField = new InputField
        {
            Label = T("amount") + " (" + symbol + ")",
            Text = suggestion.Amount.ToString("0.00", culture),
            Keyboard = Keyboard.Numeric,
            Icon = "\uE056",
            HelpText = string.Format(T("suggested_amount"), _loc.FormatMoney(suggestion.Amount, currency))
        };
        // Starts empty and is filled by Recalc below whenever the amount text changes.
        var effect = new Label { FontSize = 13, TextColor = Brand.TextSecondary };

        var body = new VerticalStackLayout { Spacing = 16 };
        body.Add(PartiesRow(suggestion.FromUserName, suggestion.ToUserName, fromPhoto, toPhoto));
        if (!string.IsNullOrEmpty(onBehalfOf))
            body.Add(SmallHint(string.Format(T("recording_on_behalf"), onBehalfOf)));
        body.Add(amountField);
        body.Add(effect);

        Image? qr = null;
        if (isPayer)
        {
            // Whitespace-only IBANs or links count as absent, so a blank value shows the no-IBAN
            // hint instead.
            var hasIban = payee != null && !string.IsNullOrWhiteSpace(payee.Iban);
            var hasLink = payee != null && !string.IsNullOrWhiteSpace(payee.PaymentLink);
            if (hasIban || hasLink)
            {
                // payee is non-null here because hasIban or hasLink requires it; a blank
                // IbanHolderName falls back to the display name.
                var holder = string.IsNullOrWhiteSpace(payee!.IbanHolderName) ? payee.DisplayName : payee.IbanHolderName!;

                var details = new VerticalStackLayout { Spacing = 8 };
                details.Add(new Label
                {
                    Text = T("payment_details"),
                    FontFamily = "InterMedium",
                    FontSize = 14,
                    TextColor = Brand.DeepTeal
                });
                if (!string.IsNullOrEmpty(payee.PaidViaName))
                    details.Add(SmallHint(string.Format(T("paid_via_manager"), payee.PaidViaName, payee.DisplayName)));

                if (hasLink)
                {
                    var pay = new Button
                    {
                        Text = string.Format(T("pay_via_link"), PaymentLinks.ServiceName(payee.PaymentLink)),
                        ImageSource = new FontImageSource
                            { FontFamily = "Lucide", Glyph = "\uE108", Color = Colors.White, Size = 16 },
                        ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8),
                    };
                    // Opens the payment link outside the app in the system browser.
                    pay.Clicked += async (_, _) => await Browser.Default.OpenAsync(payee.PaymentLink!, BrowserLaunchMode.External);
                    details.Add(pay);
                }

                if (hasIban)
                {
                    details.Add(new Label
                    {
                        Text = holder,
                        FontFamily = "InterSemiBold",
                        FontSize = 15,
                        TextColor = Brand.Charcoal
                    });
                    // The IBAN is shown in the grouping IbanValidator.Format produces, in the
                    // normal-size copy row.
                    details.Add(CopyRow(IbanValidator.Format(payee!.Iban), false));
                    details.Add(new Label
                        { Text = string.Format(T("payment_reference"), remittance), FontSize = 13, TextColor = Brand.TextSecondary });

                    var copyButtons = new WrapLayout { Spacing = 8 };
                    var copyAmount = SmallSecondaryButton(T("copy_amount"));
                    // The discard drops the task Copy returns, so clicks don't wait on it; this
                    // copies the suggested amount, not the edited field.
                    copyAmount.Clicked += (_, _) => _ = Copy(suggestion.Amount.ToString("0.00", culture));
                    var copyRef = SmallSecondaryButton(T("copy_reference"));
                    copyRef.Clicked += (_, _) => _ = Copy(remittance);
                    var copyAll = SmallSecondaryButton(T("copy_all_details"));
                    // Fills the iban_details template with holder, formatted IBAN, suggested
                    // amount and the currency code, in that order.
                    copyAll.Clicked += (_, _) => _ = Copy(string.Format(T("iban_details"), holder, IbanValidator.Format(payee.Iban)!, suggestion.Amount.ToString("0.00", culture), currency));
                    copyButtons.Add(copyAmount);
                    copyButtons.Add(copyRef);
                    copyButtons.Add(copyAll);
                    details.Add(copyButtons);

                    // The QR block appears only for euro, compared case-insensitively, since an
                    // EPC transfer payload is denominated in euro.
                    if (string.Equals(currency, "EUR", StringComparison.OrdinalIgnoreCase))
                    {
                        // The displayed QR encodes the suggested amount and is built once, while
                        // SaveQr below reads the current field text at click time.
                        qr = new Image { WidthRequest = 200, HeightRequest = 200, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center,
                            Source = PaymentQr.Create(EpcQrPayload.Build(holder, payee.Iban, suggestion.Amount, remittance)) };
                        SemanticProperties.SetDescription(qr, T("sepa_qr"));
                        var qrBlock = new VerticalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center };
                        qrBlock.Add(new Border
                        {
                            BackgroundColor = Colors.White,
                            Stroke = new SolidColorBrush(Brand.LightGrey),
                            StrokeThickness = 1,
                            StrokeShape = new RoundRectangle { CornerRadius = 8 },
                            Padding = 8,
                            HorizontalOptions = LayoutOptions.Center,
                            Content = qr
                        });
                        qrBlock.Add(new Label
                        {
                            Text = T("sepa_qr_hint"),
                            FontSize = 12,
                            TextColor = Brand.TextSecondary,
                            HorizontalTextAlignment = TextAlignment.Center,
                            MaximumWidthRequest = 320
                        });
                        details.Add(qrBlock);
                        var saveQr = new Button { Text = T("save_qr"), HorizontalOptions = LayoutOptions.Center };
                        ApplyStyle(saveQr, "TertiaryButton");
                        // Shares an EPC payment QR code for the entered amount. Nothing is shared unless
                        // the amount parses, is positive and EpcQrPayload.Build returns a payload.
                        async Task SaveQr()
                        {
                            if (AmountParser.TryParse(amountField.Text, out var qrAmount) && qrAmount > 0
                                && EpcQrPayload.Build(holder, payee.Iban, qrAmount, remittance, null) is { } payload)
                                await ShareQrImageAsync(payload, suggestion.ToUserName);
                        }
                        // Any exception from sharing is caught and written to debug output only,
                        // so it can't escape the async event handler.
                        saveQr.Clicked += async (_, _) => { try { await SaveQr(); } catch (Exception ex) { Debug.WriteLine("[DIAGNOSTIC] qr save failed: " + ex.Message); } };
                        details.Add(saveQr);
                        details.Add(SmallHint(T("same_phone_hint")));
                    }
                }

                // All details go into one rounded card placed after the amount field and effect
                // label.
                body.Add(new Border
                {
                    BackgroundColor = Brand.OffWhite,
                    Stroke = new SolidColorBrush(Brand.LightGrey),
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 12 },
                    Padding = 16,
                    Content = details
                });
            }
            else
            {
                // With neither IBAN nor link, the hint names the manager when the payee is managed
                // and ManagedByName is set, otherwise only the recipient.
                body.Add(new Label
                {
                    Text = payee is { IsManaged: true, ManagedByName: not null }
                        ? string.Format(T("payee_no_iban_managed"), suggestion.ToUserName, payee.ManagedByName)
                        : string.Format(T("payee_no_iban"), suggestion.ToUserName),
                    FontSize = 13,
                    TextColor = Brand.TextSecondary
                });
            }
        }

        // The receiving side gets a request block instead; the last argument tells it the dialog
        // records on someone else's behalf.
        if (!isPayer)
            body.Add(PaymentRequestBlock(groupId, groupName, currency, suggestion, !string.IsNullOrEmpty(onBehalfOf)));

        void Recalc()
        {
            var amount = ParseMoney(amountField.Value, culture);
            // A zero or negative parsed amount clears the effect text rather than showing a
            // misleading remainder.
            if (amount <= 0) { effect.Text = ""; return; }
            // A half-cent tolerance applies: with 20.00 suggested, 20.004 still shows 0.00
            // remaining, while 20.01 exceeds 20.005 and shows 0.01 over.
            effect.Text = amount > suggestion.Amount + 0.005m
                ? string.Format(T("payment_exceeds_effect"), _loc.FormatMoney(amount - suggestion.Amount, currency))
                : string.Format(T("payment_effect"), _loc.FormatMoney(Math.Max(0, suggestion.Amount - amount), currency));
        }

        // Recomputed on every text change, and once right away so the label matches the prefilled
        // amount.
        amountField.Entry.TextChanged += (_, _) => Recalc();
        Recalc();

        var title = isPayer ? string.Format(T("pay_person"), suggestion.ToUserName) : string.Format(T("received_from_title"), suggestion.FromUserName);
        var message = isPayer ? T("pay_dialog_hint") : T("receive_dialog_hint");
        // The record callback returns false to keep the dialog open with an error shown, and true
        // to let it close.
        var page = new DialogPage(title, message, DialogKind.None, body, new[]
        {
            new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
            new DialogButton("record", isPayer ? T("i_paid") : T("mark_received"), DialogButtonRole.Primary, async () =>
            {
                // The previous error is cleared first so a now-valid entry doesn't keep a stale
                // message.
                amountField.ErrorText = string.Empty;
                if (!AmountParser.TryParse(amountField.Text, out var amount) || amount <= 0)
                {
                    amountField.ErrorText = T("amount_invalid");
                    return false;
                }
                // Rounded to cents before comparing and posting, so 20.004 becomes 20.00 and
                // passes without the overpay prompt.
                amount = Math.Round(amount, 2);
                // Overpaying by a cent or more needs confirmation; with 20.00 suggested and 25
                // entered, the prompt cites 5.00, and declining keeps the dialog open.
                if (amount - suggestion.Amount >= 0.01m
                    && !await _dialogs.ConfirmAsync(T("overpay_title"),
                        string.Format(T("effect_overpaid"), _loc.FormatMoney(amount - suggestion.Amount, currency),
                                      suggestion.ToUserName), T("record_payment_cta"), null, false, null,
                        DialogKind.Warning))
                    return false;
                // The settlement always runs from FromUserId to ToUserId, whichever side records
                // it; "transfer" is set only when the payee has an IBAN, which can happen only on
                // the payer side.
                var request = new CreateSettlementRequest(groupId, suggestion.ToUserId, amount, null,
                    payee?.Iban != null ? "transfer" : null,
                    suggestion.FromUserId);
                // A null response counts as failure, showing _api.LastError or the generic message
                // under the field and keeping the dialog open.
                var created = await _api.PostAsync<CreateSettlementRequest, object>("settlements", request);
                if (created == null)
                {
                    amountField.ErrorText = _api.LastError ?? T("error_generic");
                    return false;
                }
                DataChangeTracker.MarkChanged();
                return true;
            })
        },
            closeOnBackdrop: false, maxWidth: 520);
        // True only when ShowAsync reports the record button, which follows a callback that
        // returned true; cancel yields false.
        return await _dialogs.ShowAsync(page) == "record";
    }

    /// <summary>
    /// A four-column grid: payer avatar, arrow glyph and payee avatar at natural width, with the
    /// sentence taking the remaining space.
    /// </summary>
    private View PartiesRow(string from, string to, ImageSource? fromPhoto, ImageSource? toPhoto)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.Add(new Avatar { DisplayName = from, Size = 40, Source = fromPhoto }, 0, 0);
        row.Add(new Label { Text = "\uE04D", FontFamily = "Lucide", FontSize = 18, TextColor = Brand.TextSecondary, VerticalOptions = LayoutOptions.Center }, 1, 0);
        row.Add(new Avatar { DisplayName = to, Size = 40, Source = toPhoto }, 2, 0);
        row.Add(new Label
        {
            Text = string.Format(T("person_pays_person"), from, to),
            FontFamily = "InterMedium",
            FontSize = 15,
            TextColor = Brand.Charcoal,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(6, 0, 0, 0)
        }, 3, 0);
        return row;
    }

    internal static View WrapInput(View input)
    {
        // Gives an input the shared bordered look with a 44 minimum height, so bare inputs line up
        // with other fields.
        return new Border
        {
            BackgroundColor = Brand.OffWhite,
            Stroke = new SolidColorBrush(Brand.LightGrey),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(8, 0),
            MinimumHeightRequest = 44,
            Content = input
        };
    }

    // A read-only value box with a copy button.
    private View CopyRow(string value, bool large = false)
    {
        // A read-only Entry keeps the value selectable while blocking edits; large switches to a
        // bigger, letter-spaced font.
        var text = new Entry
        {
            Text = value,
            IsReadOnly = true,
            FontFamily = large ? "PoppinsSemiBold" : "InterMedium",
            FontSize = large ? 28 : 14,
            CharacterSpacing = large ? 4 : 0,
            TextColor = Brand.DeepTeal,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center
        };

        var copy = new Button
        {
            Text = T("copy"),
            VerticalOptions = LayoutOptions.Center
        };
        ApplyStyle(copy, "SecondaryButtonSmall");
        var feedback = new Label { FontSize = 12, IsVisible = false };
        // The check-mark feedback flashes only when Copy reports success.
        copy.Clicked += async (_, _) =>
        {
            if (await Copy(value))
                await Flash(copy, feedback, "check", T("copied"));
        };

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.Add(text, 0);
        row.Add(copy, 1);

        var box = new Border
        {
            BackgroundColor = Brand.TealTint,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(12, large ? 12 : 4),
            Content = row
        };

        // The feedback label sits under the box, hidden until Flash reveals it.
        return new VerticalStackLayout { Spacing = 6, Children = { box, feedback } };
    }

    // WhatsApp / Share / Copy icon tiles.
    internal View ShareRow(string kind, string text, Func<string, string>? url = null, Action? shared = null, string? copyLabel = null)
    {
        // Three tiles, each passing its own channel id with the same kind, text and url factory to
        // ShareHelper.ShareAsync.
        var row = new WrapLayout { Spacing = 8 };
        var wa = ShareTile("wa", "WhatsApp", "\uE11A", Brand.Success);
        wa.TextColor = Brand.SuccessText;
        wa.BorderColor = Brand.Success;
        row.Add(wa);
        row.Add(ShareTile("share", T("share"), "\uE15A", Brand.CoralPressed));
        row.Add(ShareTile("copy", copyLabel ?? T("copy"), "\uE0A2", Brand.CoralPressed));
        return row;

        Button ShareTile(string channel, string label, string glyph, Color color)
        {
            var b = new Button
            {
                Text = label,
                ImageSource = new FontImageSource { FontFamily = "Lucide", Glyph = glyph, Color = color, Size = 16 },
                ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 6),
            };
            ApplyStyle(b, "SecondaryButtonSmall");
            b.Clicked += async (_, _) =>
            {
                // The shared callback runs only after a successful share; the copy tile also swaps
                // its label for 1.6 seconds, then restores it.
                if (await ShareHelper.ShareAsync(_api, channel, kind, text, url, "PrivaVio"))
                {
                    shared?.Invoke();
                    if (channel == "copy")
                    {
                        // The text is on the clipboard now — confirm it in place.
                        b.Text = T("copied");
                        await Task.Delay(1600);
                        b.Text = label;
                    }
                }
            };
            return b;
        }
    }

    /// <summary>
    /// The invite URL is built per channel from the invite code and the current language.
    /// </summary>
    private View InviteShareRow(string groupName, string code) =>
        ShareRow("invite", string.Format(T("share_invite_text"), groupName),
            url: channel => ShareHelper.InviteUrl(code, _loc.CurrentLanguage, channel),
            copyLabel: T("copy_invite_message"));

    // A static QR image with its caption.
    private static View QrBlock(ImageSource? source, string hint, string description, int size = 200)
    {
        // The same bordered layout as the inline euro QR in RecordPaymentAsync, but with a
        // settable size and a caller-supplied image.
        var image = new Image { WidthRequest = size, HeightRequest = size, Aspect = Aspect.AspectFit, Source = source, HorizontalOptions = LayoutOptions.Center };
        SemanticProperties.SetDescription(image, description);
        var block = new VerticalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center };
        block.Add(new Border
        {
            BackgroundColor = Colors.White,
            Stroke = new SolidColorBrush(Brand.LightGrey),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = 8,
            HorizontalOptions = LayoutOptions.Center,
            Content = image
        });
        block.Add(new Label
        {
            Text = hint,
            FontSize = 12,
            TextColor = Brand.TextSecondary,
            HorizontalTextAlignment = TextAlignment.Center,
            MaximumWidthRequest = 320
        });
        return block;
    }

    public async Task ShareStatusAsync(Guid groupId, string groupName, string currency, IReadOnlyList<SettlementSuggestionDto> suggestions)
    {
        // One bulleted line per suggestion; an empty list leaves the title and footer separated by
        // a blank line.
        var lines = suggestions.Select(s => "• " + string.Format(T("share_status_line"), s.FromUserName, s.ToUserName, _loc.FormatMoney(s.Amount, currency)));
        var text = string.Format(T("share_status_title"), groupName) + "\n" + string.Join("\n", lines) + "\n" + T("share_status_foot");
        // The url is appended under the text in the preview and returned unchanged for every
        // channel by the factory below.
        var url = $"https://app.example/app/#/g/{groupId}/balances";

        var body = new VerticalStackLayout { Spacing = 12 };
        body.Add(new Border
        {
            BackgroundColor = Brand.OffWhite,
            Stroke = new SolidColorBrush(Brand.LightGrey),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = 12,
            Content = new Label { Text = text + "\n" + url, FontSize = 13, TextColor = Brand.Charcoal }
        });
        body.Add(ShareRow("status", text, url: _ => url));

        // Only a Done button is offered, and the result of ShowAsync is not used.
        await _dialogs.ShowAsync(new DialogPage(T("share_status_dialog"), T("share_status_lead"), DialogKind.None, body,
        [
            new DialogButton("ok", T("done"), DialogButtonRole.Primary)
        ],
            closeOnBackdrop: false, maxWidth: 520));
    }
}
