using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using PrivaVio.MAUI.Controls;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>
/// Small read-only key/value block used by the popup detail screens: a muted label and a
/// dark value side by side per row, in a rounded off-white frame.
/// </summary>
public static class DetailsView
{
    /// <summary>
    /// Rows are laid out in enumeration order, one grid row per pair. An empty sequence still
    /// returns the framed border, with an empty grid inside.
    /// </summary>
    public static View Create(params IEnumerable<(string Key, string Value)> rows)
    {
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 8 };
        // The key column is sized to fit the widest key, and the value column takes the remaining
        // width, so long values wrap instead of pushing the keys aside.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        // The row index follows the count of RowDefinitions, keeping each label pair on the row
        // that was just added.
        var r = 0;
        foreach (var (key, value) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(new Label { Text = key, FontSize = 13, TextColor = Brand.TextSecondary }, 0, r);
            grid.Add(new Label { Text = value, FontSize = 14, FontFamily = "InterMedium", TextColor = Brand.Charcoal }, 1, r);
            r++;
        }

        return new Border
        {
            BackgroundColor = Brand.OffWhite,
            Stroke = new SolidColorBrush(Brand.LightGrey),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(16, 12),
            Content = grid
        };
    }

    /// <summary>
    /// A label → amount breakdown with an arbitrary number of rows, used by the expense
    /// form's impact estimate: positive amounts read green while negative ones stay red.
    /// </summary>
    public static View Impact(IEnumerable<(string Label, string Amount, bool Positive)> rows)
    {
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 8 };
        // Here the widths are reversed: labels stretch and amounts fit their content, so all
        // amounts line up right-aligned at the edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var r = 0;
        foreach (var (label, amount, positive) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(new Label { Text = label, FontSize = 14, TextColor = Brand.Charcoal }, 0, r);
            grid.Add(new Label
            {
                Text = amount, FontSize = 14, FontFamily = "InterSemiBold",
                TextColor = positive ? Brand.SuccessText : Brand.Danger,
                HorizontalTextAlignment = TextAlignment.End
            }, 1, r);
            r++;
        }

        return new Border
        {
            BackgroundColor = Brand.OffWhite,
            Stroke = new SolidColorBrush(Brand.LightGrey),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(16, 12),
            Content = grid
        };
    }
}
