/*
 * Provides two sheets on the page: one manages a group's expense categories and the other shows
 * how to pay a settlement suggestion. The category sheet loads the group's categories from the API
 * and rebuilds its list after every successful add, rename or archive toggle; a shared `changed`
 * flag records whether any of these succeeded and is returned once the sheet closes. The pay sheet
 * fetches the payee and the group, builds a remittance text, and sends the amount field through
 * one routine that updates both the effect label and the QR image. It returns null when the payee
 * cannot be loaded, and true only when "mark paid" is chosen with a positive amount entered.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Services;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

public partial class AppDialogs(Page page, ApiClient api, Localizer loc)
{
    public async Task<bool> AddCategoryAsync(Guid groupId)
    {
        var addField = new InputField(T("category"), false, T("category"));
        var list = new VerticalStackLayout { Spacing = 8 };
        // Set by every successful server change so the caller knows whether to refresh; it stays
        // false if the user only opens and closes the sheet.
        var changed = false;

        async void OnAdd(object? _, EventArgs __) => await AddAsync();

        async Task AddAsync()
        {
            // Clears any earlier error first so a stale message does not outlive a later valid
            // attempt.
            addField.ErrorText = string.Empty;
            var name = addField.Text?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                addField.ErrorText = T("field_required");
                return;
            }

            var c = await api.PostAsync<CreateCategoryRequest, ExpenseCategoryDto>(
                $"groups/{groupId}/categories", new CreateCategoryRequest(name));
            if (c is null)
            {
                addField.ErrorText = api.LastError ?? T("error_generic");
                return;
            }

            // The field is emptied but the sheet stays open, and the list is reloaded from the
            // server rather than patched locally.
            addField.Text = string.Empty; // stay open: add several in a row
            changed = true;
            await ReloadAsync();
        }

        async Task ReloadAsync()
        {
            // A failed fetch becomes an empty list, so the sheet shows the "no categories" label
            // instead of throwing; archived categories are requested too so they can be listed
            // separately.
            var all = await api.GetAsync<List<ExpenseCategoryDto>>(
                $"groups/{groupId}/categories?includeArchived=true") ?? [];
            // Rows are rebuilt from scratch on each reload; without the clear, every action would
            // append a duplicate set.
            list.Children.Clear();

            // Active rows are ordered by SortOrder and then by name, while archived rows are
            // ordered by name only.
            var active = all.Where(c => !c.IsArchived).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
            var archived = all.Where(c => c.IsArchived).OrderBy(c => c.Name).ToList();

            if (active.Count == 0)
                list.Add(new Label { Text = T("no_categories_yet"), FontSize = 13, TextColor = Brand.TextSecondary, Margin = new Thickness(0, 4) });
            foreach (var c in active) list.Add(CategoryRow(c));

            if (archived.Count > 0)
            {
                list.Add(new Label { Text = T("archived_categories"), FontFamily = "InterMedium", TextColor = Brand.TextSecondary, FontSize = 13, Margin = new Thickness(0, 12, 0, 4) });
                foreach (var c in archived) list.Add(CategoryRow(c));
            }
        }

        View CategoryRow(ExpenseCategoryDto c)
        {
            async void OnRename(object? _, EventArgs __)
            {
                var name = await _dialogs.PromptAsync(T("rename_category"), T("category"), initial: c.Name, accept: T("save"));
                // A blank answer or the unchanged name is treated as a cancel, and no request is
                // sent.
                if (string.IsNullOrWhiteSpace(name) || name == c.Name) return;
                var updated = await api.PutAsync<UpdateCategoryRequest, ExpenseCategoryDto>(
                    $"groups/{groupId}/categories/{c.Id}", new UpdateCategoryRequest(name));
                if (updated is null) { await _dialogs.ErrorAsync(api.LastError); return; }
                changed = true;
                await ReloadAsync();
            }

            async void OnToggleArchive(object? _, EventArgs __)
            {
                // The current state picks the endpoint, so an archived category posts to
                // ".../unarchive" and an active one posts to ".../archive".
                var verb = c.IsArchived ? "unarchive" : "archive";
                var ok = await api.PostAsync<object, ExpenseCategoryDto>(
                    $"groups/{groupId}/categories/{c.Id}/{verb}", new { });
                if (ok is null) { await _dialogs.ErrorAsync(api.LastError); return; }
                changed = true;
                await ReloadAsync();
            }

            var archiveButton = new Microsoft.Maui.Controls.Button
            {
                Text = c.IsArchived ? T("unarchive") : T("archive"),
                Padding = new Thickness(10, 4),
                FontSize = 12,
                Style = Theme.GhostButtonStyle,
            };
            archiveButton.Clicked += OnToggleArchive;

            var renameButton = new Microsoft.Maui.Controls.Button
            {
                Text = T("rename_category"),
                Padding = new Thickness(10, 4),
                FontSize = 12,
                Style = Theme.GhostButtonStyle,
            };
            renameButton.Clicked += OnRename;

            var row = new Grid
            {
                ColumnSpacing = 6,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            // Archived names use the secondary text colour so they read as inactive beside the
            // active rows.
            row.Add(new Label { Text = c.Name, FontSize = 14, FontFamily = "InterMedium", TextColor = c.IsArchived ? Brand.TextSecondary : Brand.Dark, VerticalTextAlignment = TextAlignment.Center }, 0);
            row.Add(archiveButton, 1);
            row.Add(renameButton, 2);
            return row;
        }

        var addButton = new Microsoft.Maui.Controls.Button { Text = T("add"), Style = Theme.CoralButtonStyle };
        addButton.Clicked += OnAdd;

        // Loads the list before the sheet opens so it is already filled when shown.
        await ReloadAsync();
        await Sheet.ShowAsync(page, T("categories"),
            [
                new Label { Text = T("categories_intro"), FontSize = 12, TextColor = Brand.TextSecondary },
                addField,
                addButton,
                list,
            ],
            [(T("done"), false, () => page.Dispatcher.DispatchAsync(() => page.Navigation.PopModalAsync()))]);
        return changed;
    }

    /// <summary>
    /// Pay screen: recipient, IBAN and a QR code with the amount pre-filled.
    /// </summary>
    public async Task<bool?> ShowPaySheetAsync(Guid groupId, SettlementSuggestionDto suggestion)
    {
        var payee = await api.GetAsync<PayeeDetailsDto>($"groups/{groupId}/members/{suggestion.ToUserId}/payee");
        if (payee is null) return null;

        // Falls back to the payload's default currency when the payee has no settlement currency
        // set.
        var currency = payee.SettlementCurrency ?? EpcQrPayload.DefaultCurrency;
        var group = await api.GetAsync<GroupDetailDto>($"groups/{groupId}");
        // A failed group fetch only drops the name, e.g. group "Trip" yields "PrivaVio Trip · A →
        // B", and no group yields "PrivaVio · A → B".
        var remittance = $"PrivaVio {(group is null ? "" : group.Name + " ")}· {suggestion.FromUserName} → {suggestion.ToUserName}";
        // Keeps only the first 70 characters; an 85-character text built from long group and
        // member names loses its last 15.
        if (remittance.Length > 70) remittance = remittance[..70];
        var amountField = new InputField(T("amount"), true, T("amount"))
        {
            Text = suggestion.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        };
        var effect = new Label { FontFamily = "InterMedium", FontSize = 13, TextColor = Brand.SuccessText };
        // Declared up front as null so UpdateEffect can refer to it before the image is created;
        // UpdateEffect skips the QR step while it is still null.
        Image? qr = null;

        void UpdateEffect()
        {
            // An unparsable, zero or negative amount clears both the effect text and the QR image
            // instead of showing stale values.
            if (!AmountParser.TryParse(amountField.Text, out var entered) || entered <= 0)
            {
                effect.Text = string.Empty;
                if (qr is not null) qr.Source = null;
                return;
            }

            var remaining = entered - suggestion.Amount; // <0 still due, >0 overpaid
            // With a suggestion of 25.00: entering 25.004 counts as settled (difference under
            // 0.01), 20.00 reports 5.00 still due, and 30.00 reports 5.00 overpaid.
            if (Math.Abs(remaining) < 0.01m)
            {
                effect.Text = string.Format(T("effect_settled"), suggestion.FromUserName, suggestion.ToUserName);
                effect.TextColor = Brand.SuccessText;
            }
            else if (remaining < 0)
            {
                effect.Text = string.Format(T("effect_remaining"), loc.FormatMoney(-remaining, currency));
                effect.TextColor = Brand.TextSecondary;
            }
            else
            {
                effect.Text = string.Format(T("effect_overpaid"), loc.FormatMoney(remaining, currency), suggestion.ToUserName);
                effect.TextColor = Brand.CoralPressed;
            }

            // The QR code is generated only when the payee has an IBAN and uses the entered
            // amount, not the suggested one; the account holder name is used, or the display name
            // when that is blank.
            if (qr is not null && payee.Iban is not null)
            {
                var holder = string.IsNullOrWhiteSpace(payee.IbanHolderName) ? payee.DisplayName : payee.IbanHolderName;
                qr.Source = PaymentQr.Create(EpcQrPayload.Build(holder, payee.Iban, entered, remittance));
            }
        }

        amountField.Entry.TextChanged += (_, _) => UpdateEffect();

        // Gives the entered amount in invariant two-decimal form, e.g. "12.50", or an empty string
        // when it is not a positive number; the mark-paid button depends on this.
        string PayAmount() =>
            AmountParser.TryParse(amountField.Text, out var d) && d > 0
                ? d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;

        async void OpenPaymentLink(object? _, EventArgs __)
        {
            decimal entered;
            // Falls back to the suggested amount when the field holds no positive number, so the
            // link always carries an amount.
            var initial = AmountParser.TryParse(amountField.Text, out entered) && entered > 0
                ? entered : suggestion.Amount;
            var link = PaymentLinks.WithAmount(payee.PaymentLink, initial, currency, remittance);
            try
            {
                // The share counter is bumped only when the launcher reports success; any
                // exception, such as a malformed link rejected by the Uri constructor, is logged
                // and otherwise ignored.
                if (await Microsoft.Maui.ApplicationModel.Launcher.Default.TryOpenAsync(new Uri(link)))
                    ShareHelper.Count(api, "payment", "copy");
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        async Task CopyAsync(Microsoft.Maui.Controls.Button b, string label, string value)
        {
            var ok = await ClipboardHelper.TryCopyAsync(value);
            // On a failed copy the button keeps its label; on success it shows the confirmation
            // for 1.6 seconds and then restores the label.
            if (!ok) return;
            b.Text = T("copied");
            await Task.Delay(1600);
            b.Text = label;
        }

        Microsoft.Maui.Controls.Button CopyButton(string value)
        {
            var button = new Microsoft.Maui.Controls.Button { Text = "📋", Style = Theme.GhostButtonStyle, Padding = new Thickness(8, 2), FontSize = 12 };
            // The returned task is discarded so the click handler does not wait for the label to
            // revert.
            button.Clicked += (_, _) => _ = CopyAsync(button, "📋", value);
            return button;
        }

        var content = new List<View>
        {
            new Label { Text = string.Format(T("pay_explain"), suggestion.FromUserName, suggestion.ToUserName, loc.FormatMoney(suggestion.Amount, currency)),
                FontSize = 12, TextColor = Brand.TextSecondary },
            new HorizontalStackLayout { Spacing = 6, Children = {
                new Label { Text = suggestion.ToUserName, FontFamily = "InterMedium", TextColor = Theme.MemberColor(suggestion.ToUserName),
                    VerticalOptions = LayoutOptions.Center },
                new Label {
                    Text = payee.IbanHolderName is null ? "" : "· " + payee.IbanHolderName, FontSize = 12,
                    TextColor = Brand.TextSecondary, VerticalTextAlignment = TextAlignment.Center }
            } },
        };

        qr = new Image { WidthRequest = 100, HeightRequest = 100 };
        var amountGrid = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        amountGrid.Add(amountField, 0);
        amountGrid.Add(qr, 1);
        content.Add(amountGrid);
        content.Add(effect);
        // Runs once after the QR image exists, so the prefilled suggested amount already shows its
        // effect and code when the sheet opens.
        UpdateEffect();

        if (payee.Iban is null)
        {
            content.Add(new Label { Text = $"{payee.DisplayName}: {T("no_iban")}", FontSize = 12, TextColor = Brand.TextSecondary,
                BackgroundColor = Brand.Fog, HorizontalOptions = LayoutOptions.Fill, Padding = new Thickness(8, 6) });
        }
        else
        {
            // A note is shown only when an account holder name exists and differs from the display
            // name, ignoring case.
            content.Add(new VerticalStackLayout { Spacing = 4, Children =
            {
                payee.IbanHolderName is null || string.Equals(payee.IbanHolderName, payee.DisplayName, StringComparison.OrdinalIgnoreCase)
                    ? (View)new Label { Text = payee.DisplayName, Style = Theme.FieldLabel }
                    : new HorizontalStackLayout { Spacing = 6, Children =
                    {
                        new Label { Text = payee.DisplayName, Style = Theme.FieldLabel },
                        new Label { Text = $"· {T("payee_name_mismatch")}", FontSize = 11,
                            TextColor = Brand.CoralPressed, VerticalTextAlignment = TextAlignment.Center },
                    } },
                new HorizontalStackLayout { Spacing = 6, Children =
                {
                    new Label { Text = payee.Iban, FontSize = 13, VerticalTextAlignment = TextAlignment.Center },
                    CopyButton(payee.Iban),
                } }
            } });
        }

        // This row shows and copies the suggested amount as formatted by the localizer, not the
        // amount currently entered in the field.
        content.Add(new VerticalStackLayout { Spacing = 4, Children =
        {
            new Label { Text = $"{T("amount")} · {currency}", Style = Theme.FieldLabel },
            new HorizontalStackLayout { Spacing = 6, Children =
            {
                new Label { Text = loc.FormatMoney(suggestion.Amount, currency), FontSize = 14,
                    FontFamily = "InterMedium", TextColor = Brand.SuccessText, VerticalTextAlignment = TextAlignment.Center },
                CopyButton(loc.FormatMoney(suggestion.Amount, currency)),
            } }
        } });

        content.Add(new VerticalStackLayout { Spacing = 4, Children =
        {
            new Label { Text = T("remittance_info"), Style = Theme.FieldLabel },
            new HorizontalStackLayout { Spacing = 6, Children =
            {
                new Label { Text = remittance, FontSize = 12, FontFamily = "InterMedium",
                    VerticalTextAlignment = TextAlignment.Center },
                CopyButton(remittance),
            } }
        } });

        // The bank button is added only when the payment link matches a known app; with no match,
        // the sheet offers no deep link.
        var app = HandoffLinks.Find(payee.PaymentLink);
        if (app is not null)
        {
            // Deep-link with the entered amount as initial value.
            var openButton = new Microsoft.Maui.Controls.Button { Text = string.Format(T("open_in_bank"), app.Name), Style = Theme.CoralButtonStyle, HorizontalOptions = LayoutOptions.Fill };
            openButton.Clicked += OpenPaymentLink;
            content.Add(new VerticalStackLayout { Spacing = 6, Children =
            {
                openButton,
                new Label { Text = T("payment_link_hint"), FontSize = 11, TextColor = Brand.TextSecondary },
            } });
        }

        var paid = await Sheet.ShowAsync(page, T("pay"), [.. content], [
            (T("mark_paid"), true, () =>
            {
                var paidAmount = PayAmount();
                // The result is the formatted amount itself; an empty string means nothing
                // positive was entered.
                return paidAmount.Length > 0 ? paidAmount : string.Empty;
            }),
            (T("cancel"), false, () => string.Empty)
        ]);

        // Cancel and an empty amount both return false, and only a non-empty result from "mark
        // paid" returns true.
        return paid is not null && paid.Length > 0;
    }
}
