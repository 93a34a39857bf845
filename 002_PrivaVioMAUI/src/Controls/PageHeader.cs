/*
 * Builds a page header from a title row and an actions slot, both placed in a root grid. The title
 * row holds a back button, a host for the optional Leading view and a block with the title and
 * subtitle. The labels get their text through bindings to this control's own properties.
 * Visibility of the back button and subtitle is set from property-changed callbacks. A width
 * threshold of 720 sets _isWide, and Relayout then moves the actions either beside the title or
 * onto a second row beneath it. Relayout runs from the constructor, from every Actions or Leading
 * change and each time the width crosses the threshold.
 */
using System.Windows.Input;

namespace PrivaVio.MAUI.Controls;

// A responsive header for the main pages. On wide surfaces the actions sit
// on the right of the title; on narrow surfaces (phone) the actions wrap
// onto a second row under the title block.
[ContentProperty(nameof(Actions))]
public class PageHeader : ContentView
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(PageHeader), string.Empty);
    /// <summary>
    /// The subtitle label is shown only when this value has non-whitespace text, so an empty
    /// subtitle leaves the title block one line tall. The text itself comes through the binding set
    /// in the constructor.
    /// </summary>
    public static readonly BindableProperty SubtitleProperty =
        BindableProperty.Create(nameof(Subtitle), typeof(string), typeof(PageHeader), string.Empty,
            propertyChanged: (b, _, n) => ((PageHeader)b)._subtitle.IsVisible = !string.IsNullOrWhiteSpace((string)n));
    /// <summary>
    /// This callback only toggles the button's visibility. The button is built hidden to match the
    /// false default.
    /// </summary>
    public static readonly BindableProperty ShowBackProperty =
        BindableProperty.Create(nameof(ShowBack), typeof(bool), typeof(PageHeader), false,
            propertyChanged: (b, _, n) => ((PageHeader)b)._back.IsVisible = (bool)n);
    public static readonly BindableProperty BackCommandProperty =
        BindableProperty.Create(nameof(BackCommand), typeof(ICommand), typeof(PageHeader), null);
    /// <summary>
    /// Setting Actions or Leading reruns Relayout, which copies the view into its host and hides
    /// the host when the value is null.
    /// </summary>
    public static readonly BindableProperty ActionsProperty =
        BindableProperty.Create(nameof(Actions), typeof(View), typeof(PageHeader), null,
            propertyChanged: (b, _, _) => ((PageHeader)b).Relayout());
    public static readonly BindableProperty LeadingProperty =
        BindableProperty.Create(nameof(Leading), typeof(View), typeof(PageHeader), null,
            propertyChanged: (b, _, _) => ((PageHeader)b).Relayout());

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public bool ShowBack { get => (bool)GetValue(ShowBackProperty); set => SetValue(ShowBackProperty, value); }
    public ICommand BackCommand { get => (ICommand)GetValue(BackCommandProperty); set => SetValue(BackCommandProperty, value); }
    public View Actions { get => (View)GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    // Optional leading content shown before the title.
    public View Leading { get => (View)GetValue(LeadingProperty); set => SetValue(LeadingProperty, value); }

    private readonly Microsoft.Maui.Controls.Button _back;
    private readonly Microsoft.Maui.Controls.Label _title, _subtitle;
    private readonly Grid _root;
    private readonly ContentView _leadingHost;
    private readonly ContentView _actionsHost;
    /// <summary>
    /// Starts true to match the one-row grid the constructor builds. The first SizeChanged
    /// therefore changes the layout only if the width is under 720.
    /// </summary>
    private bool _isWide = true;

    public PageHeader()
    {
        // Both slots use a ContentView holder.
        _leadingHost = new ContentView { VerticalOptions = LayoutOptions.Center, IsVisible = false };
        _actionsHost = new ContentView { VerticalOptions = LayoutOptions.Center, IsVisible = false };
        _back = new Microsoft.Maui.Controls.Button { Text = "\uE04C", IsVisible = false, VerticalOptions = LayoutOptions.Center };
        // The IconButton style is applied only when the application resources hold that key and
        // the value is a Style. Otherwise the button keeps its default look.
        if (Application.Current?.Resources.TryGetValue("IconButton", out var iconBtn) == true && iconBtn is Style iconBtnStyle)
            _back.Style = iconBtnStyle;
        _back.Clicked += async (_, _) =>
        {
            // A BackCommand that is set and can execute takes precedence. If it is null or
            // CanExecute returns false, the handler pops the navigation stack instead, and does
            // nothing when only the root page is on it.
            if (BackCommand?.CanExecute(null) == true)
            {
                BackCommand.Execute(null);
                return;
            }
            if (Navigation.NavigationStack.Count > 1)
                await Navigation.PopAsync();
        };
        SemanticProperties.SetDescription(_back, "Back");

        _title = new Microsoft.Maui.Controls.Label
        {
            FontFamily = "PoppinsSemiBold",
            FontSize = 30,
            TextColor = Brand.Charcoal,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        _title.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, new Binding(nameof(Title), source: this));
        SemanticProperties.SetHeadingLevel(_title, SemanticHeadingLevel.Level1);
        _subtitle = new Microsoft.Maui.Controls.Label
        {
            FontFamily = "InterRegular",
            FontSize = 15,
            TextColor = Brand.TextSecondary,
            IsVisible = false
        };
        _subtitle.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, new Binding(nameof(Subtitle), source: this));

        var titleBlock = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children = { _title, _subtitle }
        };

        var titleRow = new Grid
        {
            ColumnSpacing = 12,
            VerticalOptions = LayoutOptions.Center
        };
        // The two Auto columns size to the back button and leading host. The Star column gives the
        // title block the remaining width, where TailTruncation shortens a long title.
        titleRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        titleRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        titleRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(_back, 0);
        Grid.SetColumn(_leadingHost, 1);
        Grid.SetColumn(titleBlock, 2);
        titleRow.Add(_back);
        titleRow.Add(_leadingHost);
        titleRow.Add(titleBlock);

        _root = new Grid
        {
            ColumnSpacing = 16,
            RowSpacing = 16
        };
        // The Star column holds the title row and the Auto column holds the actions in wide mode.
        // A second row exists only while Relayout is in narrow mode.
        _root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _root.Add(titleRow, 0, 0);
        _root.Add(_actionsHost, 1, 0);

        Content = _root;
        SizeChanged += (_, _) =>
        {
            // Wide surfaces keep the action next to the title; narrow ones
            // wrap them onto a second row to keep the title readable.
            var wide = Width >= 720;
            // Work happens only when the width crosses 720. For example, 900 to 800 returns here,
            // while 800 to 600 switches to narrow with a 24pt title.
            if (wide == _isWide) return;
            _isWide = wide;
            _title.FontSize = wide ? 30 : 24;
            Relayout();
        };
        // Places the actions in the wide position, since _isWide starts true, before any size is
        // known.
        Relayout();
    }

    /// <summary>
    /// The row-count checks make repeated calls harmless: wide mode removes the second row only if
    /// it exists, and narrow mode adds it only once. In narrow mode the actions sit left-aligned
    /// under the title in column 0. In wide mode they return, right-aligned, to row 0, column 1.
    /// </summary>
    private void Relayout()
    {
        _leadingHost.Content = Leading;
        _leadingHost.IsVisible = Leading != null;
        _actionsHost.Content = Actions;
        _actionsHost.IsVisible = Actions != null;
        if (_isWide)
        {
            if (_root.RowDefinitions.Count > 1) _root.RowDefinitions.RemoveAt(1);
            _actionsHost.HorizontalOptions = LayoutOptions.End;
            Grid.SetRow(_actionsHost, 0);
            Grid.SetColumn(_actionsHost, 1);
        }
        else
        {
            if (_root.RowDefinitions.Count < 2) _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _actionsHost.HorizontalOptions = LayoutOptions.Start;
            Grid.SetRow(_actionsHost, 1);
            Grid.SetColumn(_actionsHost, 0);
        }
    }
}
