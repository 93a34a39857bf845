/*
 * Shows a list of expense receipts as a modal, zoomable full-screen page and reports which
 * expense, if any, the user chose to open. ShowAsync pushes the page and then waits on _result,
 * which only CloseAsync completes. The constructor builds the layout and calls Show. Show fills
 * the labels for _rows[_index], resets zoom and starts LoadAsync. LoadAsync gets the image bytes
 * through FetchAsync, which uses a static cache shared by every instance of the page. The pinch,
 * pan, double-tap and button handlers all change the shared _scale/_x/_y state, then run Clamp and
 * Apply in that order.
 */
using System.Collections.Concurrent;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// Full-screen view of the receipts (description · date · amount) with pinch zoom,
/// pan and double tap; when not zoomed, a horizontal swipe moves to the neighbouring receipt.
/// </summary>
public sealed class ReceiptViewerPage : ContentPage
{
    private const int MaxCached = 24;
    /// <summary>
    /// Static, so receipts already downloaded stay cached when the viewer is closed and opened
    /// again. It is locked on every access because preload fetches can finish while other fetches
    /// are running.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache = [];

    private readonly IApiService _api;
    private readonly ILocalizationService _loc;
    private readonly IReadOnlyList<ExpenseRow> _rows;
    /// <summary>
    /// Completed once, by CloseAsync, with the row to open or null; ShowAsync awaits it.
    /// </summary>
    private readonly TaskCompletionSource<ExpenseRow?> _result = new();

    private int _index;
    private byte[]? _bytes;
    /// <summary>
    /// _x/_y hold the image translation. _startX/_startY hold that translation when a pan begins.
    /// _panX/_panY hold the running total of the current pan, which decides whether the pan counts
    /// as a swipe.
    /// </summary>
    private double _scale = 1, _x, _y, _startX, _startY, _panX, _panY;
    /// <summary>
    /// Makes CloseAsync run once even if close, open and back all fire.
    /// </summary>
    private bool _closing;

    private readonly Image _image;
    private readonly ActivityIndicator _busy;
    private readonly Label _error;
    private readonly Label _counter, _title, _meta, _amount;
    private readonly Button _prev, _next, _share;
    private readonly Grid _stage;

    private ReceiptViewerPage(IApiService api, ILocalizationService loc, IReadOnlyList<ExpenseRow> rows, int index)
    {
        _api = api; _loc = loc; _rows = rows;
        // ShowAsync refuses an empty list, so the clamped index always points at a real row; for
        // example, index 7 with 5 rows becomes 4.
        _index = Math.Clamp(index, 0, Math.Max(0, rows.Count - 1));
        BackgroundColor = Color.FromArgb("#F5111A1C");
        Shell.SetNavBarIsVisible(this, false);

        // InputTransparent lets touches pass through the image to the gesture layer stacked in the
        // same grid cell.
        _image = new Image { Aspect = Aspect.AspectFit, InputTransparent = true };
        _busy = new ActivityIndicator { Color = Colors.White, WidthRequest = 36, HeightRequest = 36 };
        _error = new Label { TextColor = Colors.White, IsVisible = false, HorizontalTextAlignment = TextAlignment.Center, Margin = 24 };
        _counter = new Label { TextColor = Colors.White, FontSize = 14, VerticalOptions = LayoutOptions.Center };
        _title = new Label { TextColor = Colors.White, FontFamily = "InterSemiBold", FontSize = 16, LineBreakMode = LineBreakMode.TailTruncation };
        _meta = new Label { TextColor = Color.FromArgb("#BFFFFFFF"), FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation };
        _amount = new Label { TextColor = Colors.White, FontFamily = "InterSemiBold", FontSize = 16, VerticalOptions = LayoutOptions.Center };

        _prev = RoundButton("\uE072", T("receipt_prev"), () => Go(-1));
        _next = RoundButton("\uE073", T("receipt_next"), () => Go(1));
        _share = RoundButton("\uE15A", T("receipt_share"), () => _ = ShareAsync());
        // Each tap scales by a factor of 1.4: zooming in from 1 gives 1.4, then 1.96. ZoomTo keeps
        // the result between 1 and 5.
        var zoomOut = RoundButton("\uE1B7", T("zoom_out"), () => ZoomTo(_scale / 1.4));
        var zoomIn = RoundButton("\uE1B6", T("zoom_in"), () => ZoomTo(_scale * 1.4));
        var close = RoundButton("\uE1B2", T("viewer_close"), () => _ = CloseAsync(null));

        // Top: counter on the left, actions on the right; bottom: info bar with description,
        // date · who, amount and the button that jumps straight to this receipt's expense.
        var top = new Grid { Padding = new Thickness(16, 12), ColumnSpacing = 8 };
        top.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        top.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        top.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        top.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        top.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        top.Add(_counter, 0, 0);
        top.Add(zoomOut, 1, 0);
        top.Add(zoomIn, 2, 0);
        top.Add(_share, 3, 0);
        top.Add(close, 4, 0);

        // The transparent BoxView is added after the image, so it sits on top and receives pinch,
        // pan and double tap. The prev/next buttons are added later still, so they stay tappable
        // above it.
        var gestureLayer = new BoxView { Color = Colors.Transparent };
        var pinch = new PinchGestureRecognizer();
        pinch.PinchUpdated += OnPinch;
        var panGesture = new PanGestureRecognizer();
        panGesture.PanUpdated += OnPan;
        var doubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
        // A double tap toggles zoom: any zoom above 1 resets to 1, otherwise it jumps to 2.5.
        doubleTap.Tapped += (_, _) => ZoomTo(_scale > 1 ? 1 : 2.5);
        gestureLayer.GestureRecognizers.Add(pinch);
        gestureLayer.GestureRecognizers.Add(panGesture);
        gestureLayer.GestureRecognizers.Add(doubleTap);

        _stage = new Grid { IsClippedToBounds = true };
        _stage.Add(_image);
        _stage.Add(gestureLayer);
        _stage.Add(new VerticalStackLayout { Children = { _busy, _error }, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center });
        _prev.HorizontalOptions = LayoutOptions.Start; _prev.VerticalOptions = LayoutOptions.Center; _prev.Margin = new Thickness(12, 0);
        _next.HorizontalOptions = LayoutOptions.End; _next.VerticalOptions = LayoutOptions.Center; _next.Margin = new Thickness(12, 0);
        _stage.Add(_prev); _stage.Add(_next);

        var open = new Button { Text = T("receipt_open_expense") };
        // Falls back to no style when the app resources have no "SecondaryButton" entry.
        open.Style = Application.Current?.Resources.TryGetValue("SecondaryButton", out var s) == true ? (Style)s : null;
        open.ImageSource = new FontImageSource { FontFamily = "Lucide", Glyph = "\uE1F9", Size = 16, Color = Brand.CoralPressed };
        open.VerticalOptions = LayoutOptions.Center;
        // Returns the receipt currently on screen, so the caller can jump to that expense.
        open.Clicked += (_, _) => _ = CloseAsync(_rows.Count > 0 ? _rows[_index] : null);

        var bar = new Grid { Padding = new Thickness(16, 12, 16, 16), ColumnSpacing = 12, BackgroundColor = Color.FromArgb("#59000000") };
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.Add(new VerticalStackLayout { Spacing = 2, Children = { _title, _meta }, VerticalOptions = LayoutOptions.Center }, 0, 0);
        bar.Add(_amount, 1, 0);
        bar.Add(open, 2, 0);

        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        root.Add(top, 0, 0);
        root.Add(_stage, 0, 1);
        root.Add(bar, 0, 2);
        Content = root;
        Show();
    }

    /// <summary>Shows the receipt viewer; returns the opened receipt (to jump straight
    /// to it in the history) or null when it was simply closed.</summary>
    public static async Task<ExpenseRow?> ShowAsync(IApiService api, ILocalizationService loc,
        IReadOnlyList<ExpenseRow> rows, int index)
    {
        if (rows.Count == 0)
            return null;
        var navigation = Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (navigation is null)
            return null;
        var page = new ReceiptViewerPage(api, loc, rows, index);
        // Pushed on the main thread without animation. The await that follows only returns when
        // CloseAsync sets the result.
        await MainThread.InvokeOnMainThreadAsync(() => navigation.PushModalAsync(page, false));
        return await page._result.Task;
    }

    private string T(string key) => _loc.T(key);

    private static Button RoundButton(string glyph, string label, Action onClick)
    {
        var button = new Button
        {
            ImageSource = new FontImageSource { FontFamily = "Lucide", Glyph = glyph, Size = 20, Color = Colors.White },
            BackgroundColor = Color.FromArgb("#2EFFFFFF"),
            CornerRadius = 22,
            WidthRequest = 44,
            HeightRequest = 44,
            Padding = 0,
        };
        // The label serves as both the screen-reader description and the tooltip, because the
        // button shows only an icon.
        SemanticProperties.SetDescription(button, label);
        ToolTipProperties.SetText(button, label);
        button.Clicked += (_, _) => onClick();
        return button;
    }

    // ---- Navigation ----

    private void Go(int delta)
    {
        var next = _index + delta;
        // Out-of-range steps are ignored, so swiping past the first or last receipt does nothing.
        if (next < 0 || next >= _rows.Count)
            return;
        _index = next;
        Show();
    }

    private void Show()
    {
        var row = _rows[_index];
        var expense = row.Source;
        // The counter is left empty when there is only one receipt; otherwise index 2 of 5 is
        // formatted as 3 and 5.
        _counter.Text = _rows.Count > 1 ? string.Format(T("receipt_n_of"), _index + 1, _rows.Count) : string.Empty;
        _title.Text = expense.Description;
        _meta.Text = $"{row.DateText} · {string.Format(T("paid_by_person"), expense.PaidByUserName)}";
        _amount.Text = row.AmountText;
        _prev.IsVisible = _index > 0;
        _next.IsVisible = _index < _rows.Count - 1;
        SemanticProperties.SetDescription(_image, string.Format(T("receipt_view_of"), expense.Description));
        // Zoom is reset for every receipt, so a new image never opens zoomed or offset.
        ResetZoom();
        _ = LoadAsync(row);
    }

    // ---- Loading + cache ----

    private static string KeyOf(ExpenseRow row) => $"{row.Source.Id:N}";

    private async Task LoadAsync(ExpenseRow row)
    {
        // Clears the previous image and turns sharing off until new bytes arrive, so Share can
        // never send the wrong receipt.
        _bytes = null;
        _image.Source = null;
        _error.IsVisible = false;
        _share.IsEnabled = false;
        _busy.IsRunning = _busy.IsVisible = true;
        var bytes = await FetchAsync(row);
        // If the user paged away during the fetch, this result is dropped. The busy indicator
        // stays up for the newer load, which owns the UI from now on.
        if (!ReferenceEquals(_rows[_index], row))
            return;
        _busy.IsRunning = _busy.IsVisible = false;
        if (bytes is not { Length: > 0 })
        {
            _error.Text = T("receipt_unavailable");
            _error.IsVisible = true;
            return;
        }
        _bytes = bytes;
        _share.IsEnabled = true;
        // The factory creates a fresh MemoryStream each time the source is read, because a read
        // consumes the stream.
        _image.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
        // Preload the neighbouring receipts so paging shows an image at once.
        foreach (var neighbour in (int[])[_index + 1, _index - 1])
            if (neighbour >= 0 && neighbour < _rows.Count)
                _ = FetchAsync(_rows[neighbour]);
    }

    private async Task<byte[]?> FetchAsync(ExpenseRow row)
    {
        var key = KeyOf(row);
        // The lock covers only the lookup and the insert, never the await. Two fetches of the same
        // receipt can therefore both reach the API, and the later one overwrites the cache entry.
        lock (Cache)
            if (Cache.TryGetValue(key, out var hit))
                return hit;
        var (bytes, _) = await _api.GetFileAsync($"expenses/{row.Source.Id}/receipt");
        // Only non-empty results are cached, so a failed download is tried again the next time
        // that receipt is shown.
        if (bytes is { Length: > 0 })
            lock (Cache)
            {
                // When the cache holds 24 entries, it removes whichever key the dictionary
                // enumerates first before adding the new one.
                if (Cache.Count >= MaxCached)
                    Cache.Remove(Cache.Keys.First());
                Cache[key] = bytes;
            }
        return bytes;
    }

    private async Task ShareAsync()
    {
        // _bytes is set only after a successful load.
        if (_bytes is null)
            return;
        // Any failure while saving or sharing is written to the crash log, and the user gets no
        // message.
        try
        {
            var row = _rows[_index];
            var path = await ReceiptPhotos.SaveForViewingAsync(_bytes, row.Source.Id);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = row.Source.Description,
                File = new ShareFile(path, ReceiptPhotos.ContentTypeOf(path)),
            });
        }
        catch (Exception ex) { CrashLog.Write(ex); }
    }

    // ---- Zoom & Pan ----

    private void ResetZoom()
    {
        _scale = 1;
        _x = _y = 0;
        Apply();
    }

    private void ZoomTo(double scale)
    {
        // Zooming back to 1 also zeroes the offset. Clamp then pulls the translation inside the
        // new bounds.
        _scale = Math.Clamp(scale, 1, 5);
        if (_scale <= 1)
            _x = _y = 0;
        Clamp();
        Apply();
    }

    private void OnPinch(object? sender, PinchGestureUpdatedEventArgs e)
    {
        switch (e.Status)
        {
            case GestureStatus.Running:
                // Each update's Scale is multiplied into the running scale, and the result is kept
                // between 1 and 5.
                _scale = Math.Clamp(_scale * e.Scale, 1, 5);
                Clamp();
                Apply();
                break;
            case GestureStatus.Completed:
                // A pinch that ends just above 1 snaps back to the exact unzoomed state, so the
                // pan-to-swipe logic works again.
                if (_scale < 1.05)
                    ResetZoom();
                break;
        }
    }

    private void OnPan(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _startX = _x;
                _startY = _y;
                _panX = _panY = 0;
                break;
            case GestureStatus.Running:
                // The totals are recorded even when the image is not zoomed, because the Completed
                // case uses them to detect a swipe.
                _panX = e.TotalX;
                _panY = e.TotalY;
                if (_scale > 1)
                {
                    _x = _startX + e.TotalX;
                    _y = _startY + e.TotalY;
                    Clamp();
                    Apply();
                }
                break;
            case GestureStatus.Completed:
                // When not zoomed, a clearly horizontal swipe moves to the neighbouring receipt.
                if (_scale <= 1 && Math.Abs(_panX) > 60 && Math.Abs(_panX) > Math.Abs(_panY))
                    Go(_panX < 0 ? 1 : -1);
                break;
        }
    }

    private void Clamp()
    {
        // The image may move only as far as its scaled overflow on each side. With a width of 400
        // at scale 2, maxX is (800 - 400) / 2 = 200, so _x stays within ±200. At scale 1 the limit
        // is 0.
        var maxX = Math.Max(0, (_stage.Width * _scale - _stage.Width) / 2);
        var maxY = Math.Max(0, (_stage.Height * _scale - _stage.Height) / 2);
        _x = Math.Clamp(_x, -maxX, maxX);
        _y = Math.Clamp(_y, -maxY, maxY);
    }

    private void Apply()
    {
        _image.Scale = _scale;
        _image.TranslationX = _x;
        _image.TranslationY = _y;
    }

    // ---- Closing ----

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        // Returning true stops the default back navigation, so back also goes through CloseAsync
        // and completes the result.
        return true;
    }

    private async Task CloseAsync(ExpenseRow? open)
    {
        if (_closing)
            return;
        _closing = true;
        try
        {
            DialogPage.MarkClosed();
            // The page is popped only while it is still on the modal stack; errors from popping
            // are swallowed.
            if (Navigation?.ModalStack?.Contains(this) == true)
                await Navigation.PopModalAsync(false);
            DialogPage.MarkClosed();
        }
        catch { /* already closed */ }
        finally
        {
            // The finally block makes sure ShowAsync's await always returns, even when popping
            // fails.
            _result.TrySetResult(open);
        }
    }
}
