/*
 * Lays out visible children left to right and wraps them into lines based on the sizes they report
 * when measured. Measure and ArrangeChildren each split the children into lines with the same
 * Lines routine. Measure sums the line heights and spacing to get the layout's size.
 * ArrangeChildren walks the same lines top to bottom, offsetting each line by the Justify setting
 * and centring each child vertically within its line. When StackOnPhone is set and the children
 * don't fit side by side, every child gets its own full-width line instead.
 */
using Microsoft.Maui.Layouts;

namespace PrivaVio.MAUI.Controls;

// Horizontal wrap that fills each line like CSS flex-wrap. Justify
// distributes slack along a line; StackOnPhone stacks each child on its own
// line when they don't fit on one line.
public class WrapLayout : Layout
{
    public static readonly BindableProperty SpacingProperty =
        BindableProperty.Create(nameof(Spacing), typeof(double), typeof(WrapLayout), 8.0,
            propertyChanged: (b, _, _) => ((WrapLayout)b).InvalidateMeasure());
    public static readonly BindableProperty JustifyProperty =
        BindableProperty.Create(nameof(Justify), typeof(WrapJustify), typeof(WrapLayout), WrapJustify.Start,
            propertyChanged: (b, _, _) => ((WrapLayout)b).InvalidateMeasure());
    public static readonly BindableProperty StackOnPhoneProperty =
        BindableProperty.Create(nameof(StackOnPhone), typeof(bool), typeof(WrapLayout), false,
            propertyChanged: (b, _, _) => ((WrapLayout)b).InvalidateMeasure());

    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public WrapJustify Justify { get => (WrapJustify)GetValue(JustifyProperty); set => SetValue(JustifyProperty, value); }
    public bool StackOnPhone { get => (bool)GetValue(StackOnPhoneProperty); set => SetValue(StackOnPhoneProperty, value); }

    protected override ILayoutManager CreateLayoutManager() => new WrapLayoutManager(this);

    private sealed class WrapLayoutManager(WrapLayout owner) : LayoutManager(owner)
    {
        /// <summary>
        /// Only Collapsed children are skipped. Hidden ones still take part in measuring and line
        /// breaking.
        /// </summary>
        private List<IView> Visible() => owner.Where(v => v.Visibility != Visibility.Collapsed).ToList();

        private bool FitsOnOneLine(List<IView> items, double width)
        {
            // For example, widths 120 and 100 with spacing 8 need 228. The 0.5 allowance lets a
            // total up to half a unit over the width still count as fitting.
            var totalNeeded = items.Sum(v => v.DesiredSize.Width) + owner.Spacing * Math.Max(0, items.Count - 1);
            return totalNeeded <= width + 0.5;
        }

        // Lines from each child's desired size against the available width,
        // wrapping greedily.
        private List<List<IView>> Lines(List<IView> items, double width)
        {
            // Greedy fill. With width 200, spacing 8 and children 90, 90 and 30, the second child
            // gives 188 and stays; the third would give 226, so it starts a new line: [90, 90],
            // [30].
            var lines = new List<List<IView>>();
            // In stack mode, one failed fit puts every child on a separate line, with no partial
            // wrapping.
            if (owner.StackOnPhone && !FitsOnOneLine(items, width))
            {
                // Force each child onto its own line.
                foreach (var item in items)
                    lines.Add([item]);
                return lines;
            }
            var current = new List<IView>();
            double currentWidth = 0;
            foreach (var child in items)
            {
                var w = child.DesiredSize.Width;
                var next = current.Count == 0 ? w : currentWidth + owner.Spacing + w;
                // The Count check means an oversized child on an empty line is kept there, so no
                // line is ever empty.
                if (current.Count > 0 && next > width + 0.5)
                {
                    lines.Add(current);
                    current = [];
                    next = w;
                }
                current.Add(child);
                currentWidth = next;
            }
            if (current.Count > 0) lines.Add(current);
            return lines;
        }

        /// <summary>
        /// Requires two or more children. A lone child wider than the space is still arranged by
        /// the normal path, with its width capped.
        /// </summary>
        private bool Stacked(List<IView> items, double width) =>
            owner.StackOnPhone && items.Count > 1 && !FitsOnOneLine(items, width);

        public override Size Measure(double widthConstraint, double heightConstraint)
        {
            var padding = owner.Padding;
            // Padding larger than the constraint clamps to zero width. Children get unbounded
            // height so they report their natural height.
            var contentWidth = Math.Max(0, widthConstraint - padding.HorizontalThickness);
            var items = Visible();
            foreach (var child in items)
                child.Measure(contentWidth, double.PositiveInfinity);

            var lines = Lines(items, contentWidth);
            double width = 0, height = 0;
            foreach (var line in lines)
            {
                width = Math.Max(width, line.Sum(v => v.DesiredSize.Width) + owner.Spacing * (line.Count - 1));
                height += line.Max(v => v.DesiredSize.Height);
            }
            height += owner.Spacing * Math.Max(0, lines.Count - 1);
            // Stacked mode line items are full width already; don't outsize.
            if (Stacked(items, contentWidth) || owner.Justify != WrapJustify.Start && !double.IsInfinity(contentWidth))
                width = contentWidth;

            // Stacked mode, or a non-Start Justify with a finite width, claims the full content
            // width so there is slack to distribute. The && binds tighter than ||, so only the
            // Justify case checks finiteness. Min caps lines that hold an oversized child.
            return new Size(Math.Min(width, contentWidth) + padding.HorizontalThickness, height + padding.VerticalThickness);
        }

        public override Size ArrangeChildren(Rect bounds)
        {
            var padding = owner.Padding;
            var contentWidth = Math.Max(0, bounds.Width - padding.HorizontalThickness);
            var items = Visible();
            // Lines and Stacked are recomputed from the arranged width but reuse the DesiredSize
            // values left by Measure.
            var stacked = Stacked(items, contentWidth);
            var y = bounds.Top + padding.Top;

            foreach (var line in Lines(items, contentWidth))
            {
                var lineHeight = line.Max(v => v.DesiredSize.Height);
                if (stacked)
                {
                    // Phone-stack mode: full width per item, no justification.
                    line[0].Arrange(new Rect(bounds.Left + padding.Left, y, contentWidth, lineHeight));
                }
                else
                {
                    var totalWidth = line.Sum(v => v.DesiredSize.Width) + owner.Spacing * (line.Count - 1);
                    var x = bounds.Left + padding.Left;
                    // For example, content width 300 and line width 200 give an offset of 100 for
                    // End and 50 for Center. Max keeps overflowing lines at the left edge.
                    var startX = owner.Justify switch
                    {
                        WrapJustify.Center => Math.Max(0, (contentWidth - totalWidth) / 2),
                        WrapJustify.End => Math.Max(0, contentWidth - totalWidth),
                        _ => 0.0
                    };
                    x += startX;
                    foreach (var child in line)
                    {
                        var size = child.DesiredSize;
                        // A child 30 tall in a 40-tall line sits 5 down. Its arranged width never
                        // exceeds the content width.
                        child.Arrange(new Rect(x, y + (lineHeight - size.Height) / 2, Math.Min(size.Width, contentWidth), size.Height));
                        x += size.Width + owner.Spacing;
                    }
                }
                // Spacing is added after every line, including the last, but that final gap is
                // never used.
                y += lineHeight + owner.Spacing;
            }
            // The full bounds are reported, not the content extent.
            return new Size(bounds.Width, bounds.Height);
        }
    }
}
