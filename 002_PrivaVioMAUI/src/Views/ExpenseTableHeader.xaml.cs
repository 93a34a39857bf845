/*
 * Header for the expense table, kept in step with ExpenseRowView: it shows only from the same
 * width breakpoint, and its group column collapses with ShowGroup as the rows' does.
 */
namespace PrivaVio.MAUI.Views;

public partial class ExpenseTableHeader : ContentView
{
    public static readonly BindableProperty ShowGroupProperty =
        BindableProperty.Create(nameof(ShowGroup), typeof(bool), typeof(ExpenseTableHeader), true,
            propertyChanged: static (b, _, _) => ((ExpenseTableHeader)b).ApplyColumns());

    public bool ShowGroup { get => (bool)GetValue(ShowGroupProperty); set => SetValue(ShowGroupProperty, value); }

    public ExpenseTableHeader()
    {
        InitializeComponent();
        SizeChanged += (_, _) =>
        {
            // Widths of zero or less, reported before layout, leave visibility as it was; a width
            // of 639 hides the header, 640 shows it.
            if (Width > 0) HeaderRow.IsVisible = Width >= ExpenseRowView.TableBreakpoint;
        };
        ApplyColumns();
    }

    private void ApplyColumns()
    {
        // Absent, not blank - otherwise every group carries a dangling header.
        HeaderRow.ColumnDefinitions[2].Width = ShowGroup ? new GridLength(1.4, GridUnitType.Star) : new GridLength(0);
        GroupHeader.IsVisible = ShowGroup;
    }
}
