namespace PrivaVio.MAUI.Controls;

/// <summary>
/// Keeps a scroll view's content at most maxWidth wide and centred: the content's side padding
/// grows with the free width, and never falls below BasePadding.
/// </summary>
public class CenteredContent
{
    readonly ScrollView _scroll;
    readonly Layout _content;
    readonly double _maxWidth;
    Thickness _basePadding;

    public CenteredContent(ScrollView scroll, Layout content, double maxWidth, Thickness padding)
    {
        _scroll = scroll;
        _content = content;
        _maxWidth = maxWidth;
        _basePadding = padding;
        scroll.SizeChanged += (_, _) => Apply();
        Apply();
    }

    public Thickness BasePadding
    {
        get => _basePadding;
        set { _basePadding = value; Apply(); }
    }

    void Apply()
    {
        // Before the first layout the width is unknown and only the base padding applies.
        var side = Math.Max(0, (_scroll.Width - _maxWidth) / 2);
        _content.Padding = new Thickness(Math.Max(_basePadding.Left, side), _basePadding.Top,
            Math.Max(_basePadding.Right, side), _basePadding.Bottom);
    }
}
