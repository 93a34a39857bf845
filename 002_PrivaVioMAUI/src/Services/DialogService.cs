/*
 * DialogService builds each dialog as a DialogPage carrying a content view and keyed buttons, then
 * hands it to ShowAsync. ShowAsync pushes the page modally on the first window and awaits the
 * page's Result, which is the key of the button or option chosen. Each public method turns that
 * key into its own result: a bool for ConfirmAsync, trimmed text for PromptAsync, an option key
 * for ChooseAsync. When no window is available, ShowAsync returns null, so confirms read as false
 * and prompts and choices read as null. ActivateAsync lets code press a button on the dialog
 * already on top, as a click would.
 */
using System.Threading.Tasks;

namespace PrivaVio.MAUI.Services;

// The app-wide dialog service: one call raises a modal dialog page above the current window.
//   AlertAsync     a message with a single OK button; error alerts also mark the session as having failed.
//   ErrorAsync     a generic error alert, optionally with a detail line.
//   ConfirmAsync   a body plus a Cancel / confirm action pair (Danger when destructive).
//   PromptAsync    a labeled input field with a required-value check and optional custom validation.
//   ChooseAsync    an option sheet; each option is a tappable row with an optional icon.
public sealed record DialogOption(string Key, string Label, string? Icon = null, bool IsDestructive = false, string? Description = null);

/// <summary>
/// Every dialog result comes back as a button or option key string; null means the dialog was never
/// shown or was dismissed.
/// </summary>
public interface IDialogService
{
    Task AlertAsync(string title, string message, PrivaVio.MAUI.Dialogs.DialogKind kind = PrivaVio.MAUI.Dialogs.DialogKind.Info, string? buttonText = null);
    Task ErrorAsync(string? detail = null);
    Task<bool> ConfirmAsync(string title, string message, string confirmText, string? cancelText = null, bool destructive = false, View? details = null, PrivaVio.MAUI.Dialogs.DialogKind? kind = null);
    Task<string?> PromptAsync(string title, string label, string? message = null, string? initialValue = null, string? placeholder = null, Microsoft.Maui.Keyboard? keyboard = null, string? confirmText = null, Func<string, string?>? validate = null, string? icon = null);
    Task<string?> ChooseAsync(string title, IEnumerable<DialogOption> options, string? message = null);
    Task<string?> ShowAsync(Dialogs.DialogPage page);
    Task<bool> ActivateAsync(string key);
}

public class DialogService : IDialogService
{
    /// <summary>
    /// Supplies the localized default texts for titles, buttons and validation messages.
    /// </summary>
    readonly ILocalizationService _localization;

    public DialogService(ILocalizationService localization) => _localization = localization;

    string T(string key) => _localization.T(key);

    public async Task AlertAsync(string title, string message, PrivaVio.MAUI.Dialogs.DialogKind kind = PrivaVio.MAUI.Dialogs.DialogKind.Info, string? buttonText = null)
    {
        // The session is marked as failed before the dialog is pushed, so it is recorded even when
        // no window exists to show the alert.
        if (kind == PrivaVio.MAUI.Dialogs.DialogKind.Error)
            SessionHealth.MarkError();

        var page = new PrivaVio.MAUI.Dialogs.DialogPage(title, message, kind, null, new[]
        {
            new PrivaVio.MAUI.Dialogs.DialogButton("ok", buttonText ?? T("ok"), PrivaVio.MAUI.Dialogs.DialogButtonRole.Primary),
        });

        // The chosen key is ignored because the alert has only the single "ok" button.
        await ShowAsync(page);
    }

    public Task ErrorAsync(string? detail = null)
    {
        // A blank detail gives only the generic text; for example, detail "Disk full" gives "Disk
        // full", a blank line, then the localized try-again sentence.
        var message = string.IsNullOrWhiteSpace(detail)
            ? T("error_generic")
            : $"{detail}\n\n{T("error_try_again")}";
        return AlertAsync(T("error_title"), message, kind: PrivaVio.MAUI.Dialogs.DialogKind.Error);
    }

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText, string? cancelText = null, bool destructive = false, View? details = null, PrivaVio.MAUI.Dialogs.DialogKind? kind = null)
    {
        // An explicit kind wins over the one derived from destructive, but destructive still
        // decides whether the confirm button takes the Danger role.
        var page = new PrivaVio.MAUI.Dialogs.DialogPage(title, message, kind ?? (destructive ? PrivaVio.MAUI.Dialogs.DialogKind.Destructive : PrivaVio.MAUI.Dialogs.DialogKind.Question), details, new[]
        {
            new PrivaVio.MAUI.Dialogs.DialogButton("cancel", cancelText ?? T("cancel"), PrivaVio.MAUI.Dialogs.DialogButtonRole.Tertiary),
            new PrivaVio.MAUI.Dialogs.DialogButton("confirm", confirmText, destructive ? PrivaVio.MAUI.Dialogs.DialogButtonRole.Danger : PrivaVio.MAUI.Dialogs.DialogButtonRole.Primary),
        });

        var result = await ShowAsync(page);
        // Cancel, any other key and a null result from a missing window all count as not
        // confirmed.
        return result == "confirm";
    }

    public async Task<string?> PromptAsync(string title, string label, string? message = null, string? initialValue = null, string? placeholder = null, Microsoft.Maui.Keyboard? keyboard = null, string? confirmText = null, Func<string, string?>? validate = null, string? icon = null)
    {
        var field = new PrivaVio.MAUI.Controls.InputField
        {
            Label = label,
            Text = initialValue ?? string.Empty,
            Placeholder = placeholder ?? string.Empty,
            Keyboard = keyboard ?? Microsoft.Maui.Keyboard.Default,
            Icon = icon ?? string.Empty,
        };

        // Handed to the confirm button. It checks the trimmed text; an empty value gets the
        // required-field message and the custom validator is skipped. Otherwise the validator's
        // returned string, if any, becomes the error, and null or empty from it means the value is
        // valid.
        Task<bool> Validate()
        {
            var value = field.Text?.Trim() ?? string.Empty;
            var error = string.IsNullOrWhiteSpace(value) ? T("field_required") : validate?.Invoke(value);
            // Clearing first removes an earlier error once the value passes.
            field.ErrorText = string.Empty;
            if (!string.IsNullOrEmpty(error))
            {
                field.ErrorText = error;
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        // Declared ahead of the page so the return-key command below can refer to it.
        PrivaVio.MAUI.Dialogs.DialogPage? page = null;
        page = new PrivaVio.MAUI.Dialogs.DialogPage(title, message, PrivaVio.MAUI.Dialogs.DialogKind.None, field, new[]
        {
            new PrivaVio.MAUI.Dialogs.DialogButton("cancel", T("cancel"), PrivaVio.MAUI.Dialogs.DialogButtonRole.Tertiary),
            new PrivaVio.MAUI.Dialogs.DialogButton("confirm", confirmText ?? T("ok"), PrivaVio.MAUI.Dialogs.DialogButtonRole.Primary,
                Validate),
        });

        // Enter on a single-line field confirms the dialog.
        field.ReturnCommand = new Command(() => _ = page?.InvokeAsync("confirm"));
        // Focus the input shortly after the dialog has appeared.
        page.Appearing += (_, _) => MainThread.BeginInvokeOnMainThread(async () =>
        {
            // The delay is awaited inside the main-thread callback, so it postpones focus without
            // blocking the UI thread.
            await Task.Delay(220);
            field.Focus();
        });

        var result = await ShowAsync(page);
        // The text is trimmed here as it is in Validate, so surrounding spaces never reach the
        // caller; cancel or a null result gives null.
        return result == "confirm" ? field.Text?.Trim() : null;
    }

    public async Task<string?> ChooseAsync(string title, IEnumerable<DialogOption> options, string? message = null)
    {
        var list = new VerticalStackLayout { Spacing = 4 };
        // Declared before the rows because each row's tap closure reads page only when tapped, by
        // which time it has been assigned below.
        PrivaVio.MAUI.Dialogs.DialogPage? page = null;
        foreach (var option in options)
        {
            // Each iteration captures its own option, so a tap closes the dialog with that row's
            // Key as the result.
            var row = BuildOptionRow(option, () => page?.CloseAsync(option.Key) ?? Task.CompletedTask);
            list.Add(row);
        }

        // The option rows are the dialog's content; the only button is Cancel.
        page = new PrivaVio.MAUI.Dialogs.DialogPage(title, message, PrivaVio.MAUI.Dialogs.DialogKind.None, list, new[]
        {
            new PrivaVio.MAUI.Dialogs.DialogButton("cancel", T("cancel"), PrivaVio.MAUI.Dialogs.DialogButtonRole.Tertiary),
        }, maxWidth: 420);

        var result = await ShowAsync(page);
        // An option whose key is "cancel" is indistinguishable from cancelling and also yields
        // null.
        return result == "cancel" ? null : result;
    }

    // The option row: optional leading icon, label (destructive options in Danger), optional detail line, chevron.
    internal static View BuildOptionRow(DialogOption option, Func<Task> onTap)
    {
        // Destructive options switch the label, icon and icon background from the teal set to the
        // danger set.
        var labelColor = option.IsDestructive ? PrivaVio.MAUI.Controls.Brand.Danger : PrivaVio.MAUI.Controls.Brand.Charcoal;
        var iconColor = option.IsDestructive ? PrivaVio.MAUI.Controls.Brand.Danger : PrivaVio.MAUI.Controls.Brand.DeepTeal;
        var iconBackground = option.IsDestructive ? PrivaVio.MAUI.Controls.Brand.DangerTint : PrivaVio.MAUI.Controls.Brand.TealTint;

        // Three columns: icon (Auto), text (Star, takes the remaining width), chevron (Auto).
        // Without an icon the first Auto column stays empty and takes no width.
        var row = new Grid
        {
            ColumnSpacing = 14,
            Padding = new Thickness(10, 8),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };

        if (!string.IsNullOrEmpty(option.Icon))
        {
            row.Add(new Border
            {
                WidthRequest = 36, HeightRequest = 36, StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
                BackgroundColor = iconBackground,
                Content = new Label { Text = option.Icon, FontFamily = "Lucide", FontSize = 18, TextColor = iconColor, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center },
            }, 0);
        }

        // The description line is added only when it has non-whitespace text, so single-line
        // options stay vertically centred.
        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        text.Add(new Label { Text = option.Label, FontFamily = "InterMedium", FontSize = 15, TextColor = labelColor });
        if (!string.IsNullOrWhiteSpace(option.Description))
        {
            text.Add(new Label { Text = option.Description, FontFamily = "InterRegular", FontSize = 12, TextColor = PrivaVio.MAUI.Controls.Brand.TextSecondary });
        }
        row.Add(text, 1);

        row.Add(new Label
        {
            Text = "\uE073", FontFamily = "Lucide", FontSize = 16,
            TextColor = PrivaVio.MAUI.Controls.Brand.TextSecondary, VerticalOptions = LayoutOptions.Center,
        }, 2);

        // Tappable row with a soft hover wash.
        var border = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            BackgroundColor = Colors.Transparent,
            Content = row,
        };
        // Screen readers announce the option label for the whole tappable row.
        SemanticProperties.SetDescription(border, option.Label);
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await onTap();
        border.GestureRecognizers.Add(tap);
        var pointer = new PointerGestureRecognizer();
        // The pointer wash is set directly on the border and reset to transparent on exit.
        pointer.PointerEntered += (_, _) => border.BackgroundColor = PrivaVio.MAUI.Controls.Brand.OffWhite;
        pointer.PointerExited += (_, _) => border.BackgroundColor = Colors.Transparent;
        border.GestureRecognizers.Add(pointer);
        return border;
    }

    // Pushes the dialog page modally on the first window and awaits its chosen key;
    // without a window to show it on, there is no result.
    public async Task<string?> ShowAsync(Dialogs.DialogPage page)
    {
        // Only the first window is used; any further windows are ignored.
        var navigation = Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;

        if (navigation is null)
            return null;

        // The push runs on the main thread without animation, and it completes before the result
        // is awaited.
        await MainThread.InvokeOnMainThreadAsync(() => navigation.PushModalAsync(page, animated: false));

        // This stays pending until the page settles its Result, either through a button or option
        // row, CloseAsync or InvokeAsync.
        return await page.Result;
    }

    // Runs the button with this key on the dialog shown on top, as a click on it would; false
    // when no dialog is shown.
    public async Task<bool> ActivateAsync(string key)
    {
        // Only the topmost modal page is checked; if another modal page sits above a DialogPage,
        // nothing is activated and the result is false.
        if (Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation.ModalStack.LastOrDefault() is not Dialogs.DialogPage page)
            return false;
        // The key goes through the page's own InvokeAsync, as the return-key command in
        // PromptAsync also does.
        await page.InvokeAsync(key);
        return true;
    }
}
