/*
 * A modal page that draws a dimmed overlay with a centered card holding a header, an optional
 * message, an optional body and a row of buttons, and exposes the outcome as a task. A button
 * click goes through HandleClickAsync, which runs that button's optional async action under a busy
 * state and then calls CloseInternalAsync. CloseInternalAsync fades the page out, pops it from the
 * modal stack and completes Result with the button's key, or with null for a dismissal. The
 * _closing flag stops any close after the first. A static close timestamp shared by all instances
 * drives JustClosed.
 */
using PrivaVio.MAUI.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>Themed modal dialog built on <see cref="ContentPage"/>. Animates, shows an inline
/// busy state while an action runs, and can keep itself open (close=false) while async work
/// completes. Closed exactly once.</summary>
public class DialogPage : ContentPage
{
    /// <summary>
    /// Shared by every dialog instance. It starts at DateTime.MinValue, so JustClosed is false
    /// until a dialog first closes; after a close at time t, JustClosed is true at t+1.2s and false
    /// at t+1.6s.
    /// </summary>
    private static DateTime s_lastClosedUtc = DateTime.MinValue;
    /// <summary>Last close time.</summary>
    public static DateTime LastClosedUtc => s_lastClosedUtc;

    /// <summary>True only in the brief window after a dialog closes.</summary>
    public static bool JustClosed => (DateTime.UtcNow - s_lastClosedUtc).TotalMilliseconds < 1500;

    /// <summary>Stamps the close time.</summary>
    internal static void MarkClosed() => s_lastClosedUtc = DateTime.UtcNow;

    private readonly Grid _overlay;
    private readonly Border _card;
    private readonly WrapLayout _buttonRow;
    private readonly ActivityIndicator _busy;
    /// <summary>
    /// Completed only through TrySetResult, so a second completion attempt is ignored instead of
    /// throwing.
    /// </summary>
    private readonly TaskCompletionSource<string?> _result = new();
    private readonly List<Button> _buttons = [];
    /// <summary>
    /// A null action means a click closes the dialog at once with that button's key.
    /// </summary>
    private readonly Dictionary<Button, Func<Task<bool>>?> _handlers = [];
    private readonly bool _dismissOnOverlay;
    /// <summary>
    /// Set at the start of the first close and never cleared, so later clicks and closes do
    /// nothing.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// OnAppearing can run more than once for the same page; this flag keeps the entrance animation
    /// to the first time.
    /// </summary>
    private bool _animatedIn;
    private readonly double _maxWidth;

    public DialogPage(
        string? title,
        string? message,
        DialogKind kind,
        View? body,
        IReadOnlyList<DialogButton> buttons,
        bool closeOnBackdrop = true,
        bool showClose = true,
        double maxWidth = 480)
    {
        _dismissOnOverlay = closeOnBackdrop;
        _maxWidth = maxWidth;
        BackgroundColor = Colors.Transparent;
        NavigationPage.SetHasNavigationBar(this, false);
        // With the modal transition not animated, the only motion is the page's own fade and
        // slide.
        Shell.SetPresentationMode(this, PresentationMode.ModalNotAnimated);

        // Header row: subtle kind badge + title + close.
        var header = new Grid { ColumnSpacing = 16 };
        // Auto badge column, star title column that takes the remaining width so long titles wrap,
        // and auto close column.
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var badge = BuildKindBadge(kind);
        // Kinds without a badge leave column 0 empty, and the auto column collapses.
        if (badge is not null) header.Add(badge, 0, 0);

        var titleLabel = new Label
        {
            Text = title,
            FontFamily = "PoppinsSemiBold",
            FontSize = 20,
            TextColor = Brand.Charcoal,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        SemanticProperties.SetHeadingLevel(titleLabel, SemanticHeadingLevel.Level1);
        header.Add(titleLabel, 1, 0);

        if (showClose)
        {
            var close = new Button
            {
                Text = "\uE1B2",
                FontFamily = "Lucide",
                FontSize = 20,
                TextColor = Brand.TextSecondary,
                BackgroundColor = Colors.Transparent,
                WidthRequest = 36,
                HeightRequest = 36,
                Padding = 0,
                CornerRadius = 18,
                VerticalOptions = LayoutOptions.Start
            };
            SemanticProperties.SetDescription(close, "Close");
            // Dismisses with a null key, which CloseAsync ignores while a button action is
            // running.
            close.Clicked += async (_, _) => await CloseAsync(null);
            header.Add(close, 2, 0);
        }

        var content = new VerticalStackLayout { Spacing = 16 };
        content.Add(header);

        if (!string.IsNullOrWhiteSpace(message))
        {
            content.Add(new Label
            {
                Text = message,
                FontFamily = "InterRegular",
                FontSize = 15,
                LineHeight = 1.35,
                TextColor = Brand.Charcoal
            });
        }

        if (body is not null)
            content.Add(body);

        // Hidden until SetBusy(true). It is placed in the button row so it appears beside the
        // buttons while an action runs.
        _busy = new ActivityIndicator
        {
            IsRunning = false,
            IsVisible = false,
            Color = Brand.VibrantCoral,
            WidthRequest = 24,
            HeightRequest = 24,
            VerticalOptions = LayoutOptions.Center
        };

        _buttonRow = new WrapLayout
        {
            Spacing = 8,
            Justify = WrapJustify.End,
            StackOnPhone = true,
            Margin = new Thickness(0, 8, 0, 0)
        };
        _buttonRow.Add(_busy);
        foreach (var definition in buttons)
            _buttonRow.Add(BuildButton(definition));

        // With no buttons, the row and the busy indicator are left out. Such a dialog closes only
        // through the close button, back or a tap-away.
        if (buttons.Count > 0)
            content.Add(_buttonRow);

        // Lets a long message or body scroll inside the card instead of growing past the screen.
        var scroll = new ScrollView { Content = content };

        _card = new Border
        {
            BackgroundColor = Brand.Surface,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(24),
            WidthRequest = maxWidth,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = scroll,
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Colors.Black),
                Offset = new Point(0, 8),
                Radius = 24,
                Opacity = 0.18f
            }
        };

        _overlay = new Grid
        {
            BackgroundColor = Brand.Overlay,
            Padding = new Thickness(16, 24)
        };
        _overlay.Add(_card);

        // Keeps a 16-unit gap on each side of narrow screens. On a page 360 wide the card gets
        // min(480, 328) = 328. On a page 1024 wide it stays at 480.
        SizeChanged += (_, _) =>
        {
            if (Width > 0)
                _card.WidthRequest = Math.Min(_maxWidth, Width - 32);
        };

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, e) =>
        {
            if (!_dismissOnOverlay)
                return;
            // Only the dimmed area outside the card counts as a tap-away.
            var position = e.GetPosition(_card);
            // The position is relative to the card, so anything from 0 to the card's width and
            // height is inside. A null position fails the pattern and counts as outside, which
            // closes the dialog.
            var insideCard = position is { X: >= 0, Y: >= 0 } pt
                             && pt.X <= _card.Width && pt.Y <= _card.Height;
            if (insideCard)
                return;
            await CloseAsync(null);
        };

        _overlay.GestureRecognizers.Add(tap);

        Content = _overlay;
    }

    /// <summary>Completes with the key of the button that closed the dialog, or null for
    /// back-button / tap-away dismissal. Completes exactly once.</summary>
    public Task<string?> Result => _result.Task;

    /// <summary>Runs the click handling of the button with the given key.
    /// No-op if no button matches the key.</summary>
    public Task InvokeAsync(string key)
    {
        // Buttons are matched by their CommandParameter. If two buttons share a key, the first one
        // added wins.
        var button = _buttons.FirstOrDefault(b => Equals(b.CommandParameter, key));
        // Uses the same path as a real tap, so the closing and disabled checks and the button's
        // action all apply.
        return button is null ? Task.CompletedTask : HandleClickAsync(button);
    }

    // A dismissal (null key) is ignored while a button's action runs; that action closes the
    // dialog with its own key once it has finished.
    public Task CloseAsync(string? key) => key is null && _busy.IsRunning ? Task.CompletedTask : CloseInternalAsync(key);

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_animatedIn)
            return;
        _animatedIn = true;
        // The page starts fully transparent with the card 24 units low. It fades in over 160 ms
        // while the card slides up over 200 ms.
        _overlay.Opacity = 0;
        _card.TranslationY = 24;
        await Task.WhenAll(
            _overlay.FadeTo(1, 160, Easing.CubicOut),
            _card.TranslateTo(0, 0, 200, Easing.CubicOut));
    }

    protected override bool OnBackButtonPressed()
    {
        // System back button / Android back gesture = dismissal without choosing a button.
        _ = CloseAsync(null);
        // Returning true stops the default back navigation. The page pops itself after its exit
        // fade.
        return true;
    }

    private Button BuildButton(DialogButton definition)
    {
        // Secondary and any unlisted role both use the SecondaryButton style.
        var styleKey = definition.Role switch
        {
            DialogButtonRole.Primary => "PrimaryButton",
            DialogButtonRole.Danger => "DangerButton",
            DialogButtonRole.Tertiary => "TertiaryButton",
            _ => "SecondaryButton"
        };

        var button = new Button
        {
            Text = definition.Text,
            CommandParameter = definition.Key
        };

        // If the application resources lack the key, or the entry is not a Style, the button keeps
        // the default look.
        if (Application.Current?.Resources.TryGetValue(styleKey, out var style) == true
            && style is Style buttonStyle)
            button.Style = buttonStyle;

        button.Clicked += async (_, _) => await HandleClickAsync(button);

        _buttons.Add(button);
        _handlers[button] = definition.OnClickAsync;
        return button;
    }

    private async Task HandleClickAsync(Button button)
    {
        // SetBusy disables every button, so a second tap during a running action is dropped here.
        if (_closing || !button.IsEnabled)
            return;

        // The key is null when CommandParameter is not a string, and that closes the dialog like a
        // dismissal.
        var key = button.CommandParameter as string;
        _handlers.TryGetValue(button, out var handler);
        if (handler is not null)
        {
            // Busy also makes CloseAsync ignore null-key dismissals until the action finishes.
            SetBusy(true);
            bool close;
            try
            {
                // True closes the dialog with this button's key; false keeps it open.
                close = await handler();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Dialog action '{key}' failed: {ex}");
                close = false; // don't lose the dialog if the action throws
            }
            finally
            {
                // Runs even when the action throws, so the buttons come back enabled.
                SetBusy(false);
            }
            if (!close)
                return; // the action asked to stay open (e.g. awaited network work)
        }

        // Reached when the button has no action or its action returned true.
        await CloseInternalAsync(key);
    }

    /// <summary>
    /// IsRunning is also the flag that CloseAsync reads to decide whether to ignore a dismissal.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy.IsVisible = busy;
        _busy.IsRunning = busy;
        foreach (var b in _buttons)
            b.IsEnabled = !busy;
    }

    private async Task CloseInternalAsync(string? key)
    {
        if (_closing)
            return;
        // Set before the first await, so a second call made during the exit animation returns at
        // once.
        _closing = true;
        try
        {
            // The exit runs 120 ms, fading the overlay while the card drops 16 units.
            await Task.WhenAll(
                _overlay.FadeTo(0, 120, Easing.CubicIn),
                _card.TranslateTo(0, 16, 120, Easing.CubicIn));
            // Stamped before the pop so that taps landing while the page is being removed already
            // see JustClosed.
            s_lastClosedUtc = DateTime.UtcNow;
            // The pop is skipped when other navigation has already taken the page off the modal
            // stack.
            if (Navigation.ModalStack.Contains(this))
                await Navigation.PopModalAsync(animated: false);
            s_lastClosedUtc = DateTime.UtcNow; // again, after the pop, for trailing taps
        }
        catch
        {
            // Page may already be detached; ignore.
        }
        finally
        {
            // Running in finally means Result completes even if the animation or the pop threw, so
            // awaiting callers do not hang.
            _result.TrySetResult(key);
        }
    }

    private static View? BuildKindBadge(DialogKind kind)
    {
        // Info and Question share one badge. Any other kind yields a null spec and no badge.
        var spec = kind switch
        {
            DialogKind.Info => (Icon: "\uE0FE", Bg: Brand.TealTint, Fg: Brand.DeepTeal),
            DialogKind.Question => (Icon: "\uE0FE", Bg: Brand.TealTint, Fg: Brand.DeepTeal),
            DialogKind.Success => (Icon: "\uE226", Bg: Brand.SuccessTint, Fg: Brand.SuccessText),
            DialogKind.Warning => (Icon: "\uE193", Bg: Brand.CoralTint, Fg: Brand.CoralPressed),
            DialogKind.Error => (Icon: "\uE07B", Bg: Brand.DangerTint, Fg: Brand.Danger),
            DialogKind.Danger => (Icon: "\uE18E", Bg: Brand.DangerTint, Fg: Brand.Danger),
            _ => default((string Icon, Color Bg, Color Fg)?)
        };
        if (spec is null)
            return null;

        // A 44-by-44 border with a corner radius of 22 draws a circle.
        return new Border
        {
            WidthRequest = 44,
            HeightRequest = 44,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 22 },
            BackgroundColor = spec.Value.Bg,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = spec.Value.Icon,
                FontFamily = "Lucide",
                FontSize = 22,
                TextColor = spec.Value.Fg,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        };
    }
}
