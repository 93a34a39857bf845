using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Views;

/// <summary>
/// One expense line. Below 640px it is a compact row; the description wraps
/// and the amount sits beside it. From that width on the same row widens into
/// table columns, with an optional group column.
/// The receipt button takes the avatar's place when the row has a receipt and
/// a receipt command is supplied; otherwise the avatar shows.
/// </summary>
public partial class ExpenseRowView : ContentView
{
    /// <summary>
    /// The width at which the row grows from a phone-shaped line into a
    /// table.
    /// </summary>
    public const double TableBreakpoint = 640;

    /// <summary>
    /// Defaults to true, so the group column shows unless a list turns it off; changing it resizes
    /// the columns at once.
    /// </summary>
    public static readonly BindableProperty ShowGroupProperty =
        BindableProperty.Create(nameof(ShowGroup), typeof(bool), typeof(ExpenseRowView), true,
            propertyChanged: static (b, _, _) => ((ExpenseRowView)b).ApplyColumns());

    /// <summary>
    /// Supplied by the list this row lives in.
    /// </summary>
    public static readonly BindableProperty ReceiptCommandProperty =
        BindableProperty.Create(nameof(ReceiptCommand), typeof(System.Windows.Input.ICommand), typeof(ExpenseRowView),
            null, propertyChanged: static (b, _, _) => ((ExpenseRowView)b).ApplyReceipt());

    public bool ShowGroup { get => (bool)GetValue(ShowGroupProperty); set => SetValue(ShowGroupProperty, value); }
    public System.Windows.Input.ICommand? ReceiptCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(ReceiptCommandProperty);
        set => SetValue(ReceiptCommandProperty, value);
    }

    public ExpenseRowView()
    {
        InitializeComponent();
        // Layout waits for a real width, since the breakpoint cannot be judged before the row is
        // measured.
        SizeChanged += (_, _) => ApplyLayout();
        BindingContextChanged += (_, _) =>
        {
            ApplyReceipt();
            // Take is asked once per binding, so a recycled row flashes only when the highlight
            // store still holds this expense's id. The short delay lets the row appear before the
            // tint starts.
            if (BindingContext is ExpenseRow row && ExpenseHighlight.Take(row.Source.Id))
                Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(250), () => FlashAsync());
        };
        // Hover tinting is wired only on desktop, where a pointer can enter and leave the row.
        if (DeviceInfo.Idiom == DeviceIdiom.Desktop)
        {
            PointerGestureRecognizer hover = new();
            hover.PointerEntered += (_, _) => Surface.BackgroundColor = Brand.OffWhite;
            hover.PointerExited += (_, _) => Surface.BackgroundColor = Colors.Transparent;
            GestureRecognizers.Add(hover);
        }
        // Runs once with the default ShowGroup, because the property callback fires only on a
        // change.
        ApplyColumns();
    }

    private void ApplyLayout()
    {
        // Width is -1 or 0 before layout; deciding then would hide the table row on every wide
        // screen.
        if (Width <= 0) return;
        bool table = Width >= TableBreakpoint;
        TableRow.IsVisible = table;
        CompactRow.IsVisible = !table;
    }

    /// <summary>
    /// Washes the row in the brand tint, then fades it back out and leaves
    /// the row transparent.
    /// </summary>
    private async Task FlashAsync()
    {
        try
        {
            Surface.BackgroundColor = Brand.TealTint;
            await Task.Delay(700);
            // Twelve steps of 65ms fade the tint toward white while alpha drops to zero, about
            // 0.8s after the 700ms hold. At step 6, t = 0.5, each channel sits halfway to 1 and
            // alpha is 0.5.
            for (int i = 1; i <= 12; i++)
            {
                float t = i / 12f;
                Surface.BackgroundColor = new Color(
                    Brand.TealTint.Red + (1f - Brand.TealTint.Red) * t,
                    Brand.TealTint.Green + (1f - Brand.TealTint.Green) * t,
                    Brand.TealTint.Blue + (1f - Brand.TealTint.Blue) * t,
                    1f - t);
                await Task.Delay(65);
            }
        }
        finally
        {
            // Runs even if a delay is cut short, so the row never stays tinted.
            Surface.BackgroundColor = Colors.Transparent;
        }
    }

    private void ApplyReceipt()
    {
        // A pending row or one without a receipt keeps its avatar; so does any row when the list
        // gives no receipt command.
        bool show = ReceiptCommand is not null
            && BindingContext is ExpenseRow row && !row.IsPending && row.Source.HasReceipt;
        TableReceipt.IsVisible = CompactReceipt.IsVisible = show;
        TableAvatar.IsVisible = CompactAvatar.IsVisible = !show;
        if (BindingContext is ExpenseRow r)
        {
            ILocalizationService? loc = IPlatformApplication.Current?.Services.GetService<ILocalizationService>();
            // Falls back to the bare description when the localization service or its string is
            // unavailable.
            string description = string.Format(loc?.T("receipt_view_of") ?? "{0}", r.Description);
            SemanticProperties.SetDescription(TableReceipt, description);
            SemanticProperties.SetDescription(CompactReceipt, description);
            ToolTipProperties.SetText(TableReceipt, description);
        }
    }

    private void OnReceiptClicked(object? sender, EventArgs e)
    {
        // The row itself is the command parameter, and CanExecute is checked first so a disabled
        // command does nothing.
        if (BindingContext is ExpenseRow row && ReceiptCommand?.CanExecute(row) == true) ReceiptCommand.Execute(row);
    }

    private void ApplyColumns()
    {
        // Absent rather than empty: otherwise every group sits behind a dangling
        // separator.
        TableRow.ColumnDefinitions[2].Width = ShowGroup ? new GridLength(1.4, GridUnitType.Star) : new GridLength(0);
        GroupCell.IsVisible = ShowGroup;
    }
}
