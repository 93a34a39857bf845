using System.Diagnostics;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs
{
    private sealed partial class la
    {
        internal async Task<bool> OnRecordClicked()
        {
            // The error is cleared on every attempt so that a stale message never outlives a
            // corrected entry.
            amountField.ErrorText = string.Empty;
            if (!AmountParser.TryParse(amountField.Text, out var a) || a <= 0)
            {
                amountField.ErrorText = dei.T("amount_invalid");
                return false;
            }
            // Rounding to two decimals first means the overpayment check, the confirmation text
            // and the posted amount all use the same value; for example, 10.004 becomes 10.00 and
            // is not treated as an overpayment against 10.00.
            a = Math.Round(a, 2);
            // A confirmation is asked for only when the rounded amount exceeds the suggestion by
            // at least one cent. Declining it leaves the sheet open with nothing posted.
            if (a - suggestion.Amount >= 0.01m
                && !await dei._dialogs.ConfirmAsync(dei.T("overpay_title"),
                    string.Format(dei.T("effect_overpaid"), dei._loc.FormatMoney(a - suggestion.Amount, currency),
                                  suggestion.ToUserName), dei.T("record_payment_cta"), null, false, null,
                    DialogKind.Warning))
                return false;
            // The method is set to "transfer" only when the payee has an IBAN on file; otherwise
            // it is left null.
            var body = new CreateSettlementRequest(groupId, suggestion.ToUserId, a, null,
                payee?.Iban != null ? "transfer" : null,
                suggestion.FromUserId);
            var created = await dei._api.PostAsync<CreateSettlementRequest, object>("settlements", body);
            // A null result counts as a failure. The API's last error, or a generic message, is
            // shown under the amount field, and DataChangeTracker is not marked.
            if (created == null)
            {
                amountField.ErrorText = dei._api.LastError ?? dei.T("error_generic");
                return false;
            }
            DataChangeTracker.MarkChanged();
            return true;
        }
    }

    private sealed class HolderScope
    {
        public string holder;
        public la sheet;

        /// <summary>Shares an EPC payment QR code for the entered amount.</summary>
        internal async void OnQrClicked(object? _, EventArgs a)
        {
            // Nothing is shared unless the amount parses, is positive and EpcQrPayload.Build
            // returns a payload. Unlike recording, the QR code uses the amount as parsed, without
            // rounding.
            if (AmountParser.TryParse(sheet.amountField.Text, out var qrAmount) && qrAmount > 0
                && EpcQrPayload.Build(holder, sheet.payee.Iban, qrAmount, sheet.remittance, null) is { } payload)
                await sheet.dei.ShareQrImageAsync(payload, sheet.suggestion.ToUserName);
        }
    }

    private sealed class CopyScope
    {
        public Button copyAmount;
        public Button copyRef;
        public Button copyAll;
        public HolderScope holderScope;

        internal async void OnCopyAmountAsync(object? _, EventArgs a) => await holderScope.sheet.dek(copyAmount,
            holderScope.sheet.dei.T("copy_amount"), holderScope.sheet.del());

        internal async void OnCopyRefAsync(object? _, EventArgs a) => await holderScope.sheet.dek(copyRef,
            holderScope.sheet.dei.T("copy_reference"), holderScope.sheet.remittance);

        internal async void OnCopyAllAsync(object? _, EventArgs a)
        {
            var sheet = holderScope.sheet;
            // The copied block has one line per item: holder, formatted IBAN, amount with the
            // upper-case currency, and reference.
            string[] all =
            [
                holderScope.holder,
                IbanValidator.Format(sheet.payee.Iban),
                $"{sheet.del()} {sheet.currency.ToUpperInvariant()}",
                sheet.remittance,
            ];
            await sheet.dek(copyAll, sheet.dei.T("copy_all_details"), string.Join("\n", all));
        }
    }

    private sealed class CopyRowScope
    {
        public string value;
        public Label feedback;
        public AppDialogs owner;
        public Button copy;
        public Entry text;

        /// <summary>
        /// Copies the row's value. A failure shows a message with a Danger tint, and the value is selected and
        /// focused so it can still be copied by hand.
        /// </summary>
        internal async void OnCopyDetailAsync(object? s, EventArgs a)
        {
            try
            {
                var ok = await ClipboardHelper.TryCopyAsync(value);
                feedback.Text = ok ? owner.T("copied_to_clipboard") : owner.T("copy_failed");
                feedback.TextColor = ok ? Brand.SuccessText : Brand.Danger;
                feedback.IsVisible = true;
                if (ok)
                {
                    copy.Text = owner.T("copied");
                    // The button shows "copied" for 1.6 seconds and then goes back to its normal
                    // label. The feedback label stays visible.
                    await Task.Delay(1600);
                    copy.Text = owner.T("copy");
                }
                else
                {
                    // Select the value whole so it can be copied by hand.
                    text.Focus();
                    text.CursorPosition = 0;
                    text.SelectionLength = value.Length;
                }
            }
            catch (Exception ex)
            {
                // This is an async void handler, so any exception is caught here; otherwise it
                // would escape to the UI thread.
                Debug.WriteLine($"Copy handler: {ex}");
            }
        }
    }

    private sealed class ShareScope
    {
        public AppDialogs owner;
        public string kind;
        public string text;
        public Func<string, string> url;
        public Action? shared;

        internal Button ShareChannel(string channel, string label, string glyph, Microsoft.Maui.Graphics.Color color)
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
                if (await ShareHelper.ShareAsync(owner._api, channel, kind, text, url, "PrivaVio"))
                {
                    // The callback runs after every successful share, whatever the channel. Only
                    // the copy channel also relabels the button.
                    shared?.Invoke();
                    if (channel == "copy")
                    {
                        // The text is on the clipboard now — confirm it in place.
                        b.Text = owner.T("copied");
                        await Task.Delay(1600);
                        b.Text = label;
                    }
                }
            };
            return b;
        }
    }

    private sealed partial class lk
    {
        public DatePicker datePicker;
        public InputField nameField;
        public Label participantsError;
        public AppDialogs owner;
        public List<(GroupMemberDto, CheckBox)> boxes;
        public CheckBox dateBox;
        public Editor notes;
        public ActivityDto existing;
        public Guid groupId;
        public ActivityDto saved;

        /// <summary>
        /// The picker is shown only while the date box is checked.
        /// </summary>
        internal void OnDateToggled(object? sender, CheckedChangedEventArgs e) => datePicker.IsVisible = e.Value;
    }
}
