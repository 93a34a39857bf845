/*
 * Builds the app's navigation shell and switches it between a sidebar layout and a bottom tab bar
 * layout by device type and measured width. The constructor builds the sidebar, the tab bar and a
 * body host once and places them in a two-column, two-row grid. ApplyMode then runs on
 * construction, on load and on each size change, and moves views between columns. The Section
 * property drives the highlight of items recorded while they were built. Navigation, logout and
 * the add button resolve services at call time, and a missing service makes the action do nothing.
 * The profile card is filled from the signed-in user on load and whenever RemoteImages reports a
 * profile change.
 */
using Microsoft.Maui.Controls.Shapes;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Controls;

/// <summary>
/// Application shell that adapts to the displaying device: a fixed side
/// navigation with a header on wide screens, and a content area with a bottom
/// navigation bar on phones.
/// </summary>
[ContentProperty(nameof(Body))]
public class AppLayout : ContentView
{
    /// <summary>Window width at which the shell switches from stacked to side navigation.</summary>
    public const double WideBreakpoint = 900;

    /// <summary>
    /// Width of the sidebar column, used when the grid is built and again when ApplyMode restores
    /// the column in wide mode.
    /// </summary>
    const double SidebarWidth = 240;

    /// <summary>
    /// Body is forwarded into _bodyHost, so page content is swapped inside a fixed grid cell and
    /// the shell itself stays as Content; the ContentProperty attribute routes child markup here.
    /// </summary>
    public static readonly BindableProperty BodyProperty =
        BindableProperty.Create(nameof(Body), typeof(View), typeof(AppLayout), propertyChanged:
            (b, _, n) => ((AppLayout)b)._bodyHost.Content = (View?)n);

    /// <summary>
    /// Defaults to None, so no item is highlighted until a section is assigned; each change re-runs
    /// UpdateActiveSection.
    /// </summary>
    public static readonly BindableProperty SectionProperty =
        BindableProperty.Create(nameof(Section), typeof(AppSection), typeof(AppLayout),
            AppSection.None, propertyChanged: (b, _, _) => ((AppLayout)b).UpdateActiveSection());

    /// <summary>
    /// Optional command for the tab bar's add button; when it is null or cannot execute, the button
    /// falls back to the navigator's add-expense flow.
    /// </summary>
    public static readonly BindableProperty AddCommandProperty =
        BindableProperty.Create(nameof(AddCommand), typeof(System.Windows.Input.ICommand), typeof(AppLayout));

    readonly ContentView _bodyHost = new();
    readonly Grid _root;
    readonly View _sidebar;
    readonly View _tabBar;
    /// <summary>
    /// Filled by SidebarItem and TabItem during construction and read by UpdateActiveSection to
    /// recolour the entries for the current section.
    /// </summary>
    readonly List<(AppSection Section, Border Item, BoxView Indicator)> _sidebarItems = [];
    readonly List<(AppSection Section, Label Icon, Label Text)> _tabItems = [];
    Avatar? _profileAvatar;
    Label? _profileName;
    Label? _profileEmail;
    /// <summary>
    /// Incremented on every avatar load; a finished load applies its image only if this counter has
    /// not moved since it started.
    /// </summary>
    int _profileImageRequest;

    public View? Body
    {
        get => (View?)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public AppSection Section
    {
        get => (AppSection)GetValue(SectionProperty);
        set => SetValue(SectionProperty, value);
    }

    public System.Windows.Input.ICommand? AddCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(AddCommandProperty);
        set => SetValue(AddCommandProperty, value);
    }

    /// <summary>Raised when the shell switches between the wide and compact layouts.</summary>
    public event EventHandler<bool>? WideChanged;

    /// <summary>
    /// Starts true to match the initial grid, where the sidebar column is 240 wide and the tab bar
    /// is hidden.
    /// </summary>
    public bool IsWide { get; private set; } = true;

    public AppLayout()
    {
        // Both bars must exist before the grid places them and before ApplyMode toggles them;
        // building them also fills the item lists.
        _sidebar = BuildSidebar();
        _tabBar = BuildTabBar();

        // Column 0 holds the sidebar and column 1 the body. Row 0 stretches, and the Auto row 1
        // sizes to the tab bar.
        _root = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(SidebarWidth),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };

        _root.Add(_sidebar, 0, 0);
        // The sidebar spans both rows so it runs to the bottom edge in wide mode, even though row
        // 1 holds the tab bar.
        Grid.SetRowSpan(_sidebar, 2);

        _root.Add(_bodyHost, 1, 0);
        _root.Add(_tabBar, 1, 1);

        Content = _root;
        // Re-evaluates the layout on every resize, because crossing the breakpoint must swap the
        // navigation.
        SizeChanged += (_, _) => ApplyMode();
        Loaded += (_, _) =>
        {
            // Profile name, avatar, and email follow the signed-in account.
            RemoteImages.ProfileChanged += OnProfileChanged;
            // Profile data is read on load rather than during construction. The Unloaded handler
            // removes the subscription, so each load/unload cycle adds and removes one handler.
            RefreshProfile();
            ApplyMode();
        };
        Unloaded += (_, _) => RemoteImages.ProfileChanged -= OnProfileChanged;

        // Runs before layout, while Width is not yet positive. On a phone this switches to compact
        // at once. Elsewhere wide stays true, matches IsWide and returns early.
        ApplyMode();
    }

    /// <summary>
    /// Returns null when there is no current platform application or the service is not registered;
    /// every caller treats null as "do nothing".
    /// </summary>
    static T? Resolve<T>() where T : class => IPlatformApplication.Current?.Services.GetService(typeof(T)) as T;

    /// <summary>
    /// Phones always use the compact layout. Other devices use the sidebar when
    /// the width is at least the breakpoint, or while the width is not yet measured.
    /// </summary>
    void ApplyMode()
    {
        var phone = DeviceInfo.Idiom == DeviceIdiom.Phone;
        var widthKnown = Width > 0;
        // Examples: a tablet measured at 800 gives wide = false; a desktop window at 1200 gives
        // true; a phone is compact at any width.
        var wide = !phone && (!widthKnown || Width >= WideBreakpoint);

        // Only skips when the width is unmeasured and the mode is unchanged. Once measured, the
        // column settings are reapplied on every resize, but WideChanged still fires only on a
        // real change.
        if (!widthKnown && IsWide == wide)
            return;

        _sidebar.IsVisible = wide;
        _tabBar.IsVisible = !wide;
        // In compact mode column 0 collapses to zero, and the body and tab bar move to column 0
        // spanning both columns to use the full width.
        _root.ColumnDefinitions[0].Width = wide ? new GridLength(SidebarWidth) : new GridLength(0);
        Grid.SetColumn(_bodyHost, wide ? 1 : 0);
        Grid.SetColumnSpan(_bodyHost, wide ? 1 : 2);

        // The tab bar spans the full width when the sidebar is hidden.
        Grid.SetColumn(_tabBar, wide ? 1 : 0);
        Grid.SetColumnSpan(_tabBar, wide ? 1 : 2);

        if (IsWide == wide) return;
        IsWide = wide;
        WideChanged?.Invoke(this, wide);
    }

    /// <summary>
    /// Marshals to the main thread so RefreshProfile touches the labels and avatar there, whichever
    /// thread raises the event.
    /// </summary>
    void OnProfileChanged(object? sender, EventArgs e) => MainThread.BeginInvokeOnMainThread(RefreshProfile);

    // Sidebar

    View BuildSidebar()
    {
        // Without the localization service, each label falls back to its raw key text.
        var loc = Resolve<ILocalizationService>(); // null in previews

        var logo = new Image
        {
            Source = "privavio_logo_light.png",
            HeightRequest = 34,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(24, 32, 24, 40)
        };
        // Accessibility: the logo is the brand mark, not an interactive control.
        SemanticProperties.SetDescription(logo, "PrivaVio");

        var nav = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(12, 0) };
        // Each SidebarItem call also registers the item for highlighting, so the order here is the
        // display order.
        nav.Add(SidebarItem(AppSection.Dashboard, "\uE0F8", loc?.T("nav_overview") ?? "nav_overview"));
        nav.Add(SidebarItem(AppSection.Groups, "\uE1A4", loc?.T("nav_groups") ?? "nav_groups"));
        nav.Add(SidebarItem(AppSection.Settings, "\uE158", loc?.T("settings") ?? "settings"));

        var profile = BuildProfileCard();

        // Rows hold the logo, the navigation (the star row takes the slack), a divider and the
        // profile card, which keeps the card at the bottom.
        var sidebar = new Grid
        {
            BackgroundColor = Brand.DeepTeal,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };

        sidebar.Add(logo, 0, 0);
        sidebar.Add(nav, 0, 1);
        sidebar.Add(new BoxView
        {
            HeightRequest = 1,
            Color = Brand.SidebarDivider,
            Margin = new Thickness(24, 0)
        }, 0, 2);
        sidebar.Add(profile, 0, 3);

        return sidebar;
    }

    View SidebarItem(AppSection section, string glyph, string text)
    {
        // Thin accent bar on the item's left edge, shown only while this item's section is active.
        var indicator = new BoxView
        {
            WidthRequest = 4,
            CornerRadius = 2,
            Color = Brand.VibrantCoral,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 8),
            IsVisible = false
        };

        var icon = new Label
        {
            Text = glyph,
            FontFamily = "Lucide",
            FontSize = 22,
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };

        var label = new Label
        {
            Text = text,
            FontFamily = "InterMedium",
            FontSize = 16,
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };

        // Fixed 4-unit indicator column, 48-unit icon column, then the label in the remaining
        // width.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(new GridLength(48)),
                new ColumnDefinition(GridLength.Star)
            },
            HeightRequest = 52
        };
        row.Add(indicator, 0, 0);
        row.Add(icon, 1, 0);
        row.Add(label, 2, 0);

        var item = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            BackgroundColor = Colors.Transparent,
            Padding = 0,
            Content = row
        };
        // Accessibility: name the control after its visible label.
        SemanticProperties.SetDescription(item, text);

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await NavigateAsync(section);
        item.GestureRecognizers.Add(tap);

        var hover = new PointerGestureRecognizer();
        // Hover tints only inactive items, so entering or leaving an active item keeps its active
        // background.
        hover.PointerEntered += (_, _) =>
        {
            if (Section != section)
                item.BackgroundColor = Brand.SidebarItemHover;
        };
        hover.PointerExited += (_, _) =>
        {
            if (Section != section)
                item.BackgroundColor = Colors.Transparent;
        };
        item.GestureRecognizers.Add(hover);

        // The section is captured with the border and indicator so UpdateActiveSection can restyle
        // this item later.
        _sidebarItems.Add((section, item, indicator));
        return item;
    }

    View BuildProfileCard()
    {
        // Stored in fields so RefreshProfile and LoadProfileImageAsync can update them; they stay
        // null until this method runs.
        _profileAvatar = new Avatar { Size = 44 };

        _profileName = new Label
        {
            FontFamily = "InterSemiBold",
            FontSize = 15,
            TextColor = Colors.White,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        _profileEmail = new Label
        {
            FontFamily = "InterRegular",
            FontSize = 12,
            TextColor = Brand.SidebarTextMuted,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var more = new Label
        {
            Text = "\uE071",
            FontFamily = "Lucide",
            FontSize = 18,
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };

        var text = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center
        };
        text.Add(_profileName);
        text.Add(_profileEmail);

        var card = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12,
            Padding = new Thickness(24, 20)
        };
        card.Add(_profileAvatar, 0, 0);
        card.Add(text, 1, 0);
        card.Add(more, 2, 0);

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await ShowProfileMenuAsync();
        // The whole card, not just the trailing glyph, opens the profile menu.
        card.GestureRecognizers.Add(tap);

        return card;
    }

    /// <summary>"More" popup for the profile entry: settings and sign out.</summary>
    async Task ShowProfileMenuAsync()
    {
        var loc = Resolve<ILocalizationService>();
        var dialogs = Resolve<IDialogService>();
        // Both services are needed to build and show the menu; without either, the tap is ignored.
        if (loc == null || dialogs == null) return;

        // The user's name is the title and the email is the last argument. Only the "settings" and
        // "logout" keys are acted on; any other result leaves the screen unchanged.
        var choice = await dialogs.ChooseAsync(
            _profileName?.Text ?? string.Empty,
            [
                new DialogOption("settings", loc.T("settings"), "\uE158", false, null),
                new DialogOption("logout", loc.T("logout"), "\uE112", true, null)
            ],
            _profileEmail?.Text);

        if (choice == "settings")
            await NavigateAsync(AppSection.Settings);
        else if (choice == "logout")
            await LogoutAsync();
    }

    /// <summary>
    /// Static because it uses only resolved services. The login screen is shown only after the
    /// logout call completes.
    /// </summary>
    static async Task LogoutAsync()
    {
        var auth = Resolve<IAuthService>();
        var navigator = Resolve<AppNavigator>();
        if (auth == null || navigator == null) return;

        await auth.LogoutAsync();
        navigator.ShowLogin();
    }

    /// <summary>
    /// Copies the authenticated user into the profile controls. The email shown
    /// in the card comes from this account so it tracks settings changes.
    /// </summary>
    void RefreshProfile()
    {
        var auth = Resolve<IAuthService>();
        // With no service or no signed-in user, the name, email and avatar name all become empty
        // strings.
        var user = auth?.CurrentUser;

        if (_profileName != null)
            _profileName.Text = user?.DisplayName ?? string.Empty;
        if (_profileEmail != null)
            _profileEmail.Text = user?.Email ?? string.Empty;

        if (_profileAvatar != null)
        {
            _profileAvatar.DisplayName = user?.DisplayName ?? string.Empty;
            // URL resolution is delegated to the auth service. A null or blank result makes
            // LoadProfileImageAsync clear the avatar.
            var url = auth?.ResolveAvatarUrl(user?.AvatarUrl);
            _ = LoadProfileImageAsync(url);
        }
    }

    async Task LoadProfileImageAsync(string? url)
    {
        // Stale card lookups are ignored, so a newer profile update cannot be
        // replaced by an older slow request.
        var request = ++_profileImageRequest;
        if (string.IsNullOrWhiteSpace(url))
        {
            if (_profileAvatar != null)
                _profileAvatar.Source = null;
            return;
        }

        var image = await RemoteImages.LoadAsync(url);
        // The counter check runs on the main thread just before assignment. A null image from a
        // failed load leaves the current avatar in place.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (request != _profileImageRequest || _profileAvatar == null || image == null)
                return;
            _profileAvatar.Source = image;
        });
    }

    // ---------------------------------------------------------------- Tab bar

    View BuildTabBar()
    {
        var loc = Resolve<ILocalizationService>();

        // Four equal columns: two section tabs, the add button in column 2, and settings in column
        // 3.
        var bar = new Grid
        {
            BackgroundColor = Brand.Surface,
            HeightRequest = 64,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };

        bar.Add(TabItem(AppSection.Dashboard, "\uE0F8", loc?.T("nav_overview") ?? "nav_overview"), 0, 0);
        bar.Add(TabItem(AppSection.Groups, "\uE1A4", loc?.T("nav_groups") ?? "nav_groups"), 1, 0);

        var add = new Button
        {
            Text = "\uE141", // plus
            FontFamily = "Lucide",
            FontSize = 26,
            TextColor = Colors.White,
            BackgroundColor = Brand.VibrantCoral,
            WidthRequest = 52,
            HeightRequest = 52,
            CornerRadius = 26,
            Padding = 0,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // Accessibility: only a circular plus glyph is visible.
        SemanticProperties.SetDescription(add, loc?.T("add_expense") ?? "add_expense");
        add.Clicked += async (_, _) =>
        {
            // The bound command wins only when it reports it can execute; otherwise the navigator
            // starts the add-expense flow if one is registered.
            if (AddCommand?.CanExecute(null) == true)
                AddCommand.Execute(null);
            else
            {
                var navigator = Resolve<AppNavigator>();
                if (navigator != null)
                    await navigator.StartAddExpenseAsync();
            }
        };
        bar.Add(add, 2, 0);

        bar.Add(TabItem(AppSection.Settings, "\uE158", loc?.T("settings") ?? "settings"), 3, 0);

        // Hidden until ApplyMode selects compact mode. The 1-unit grey line above the bar
        // separates it from the body.
        return new VerticalStackLayout
        {
            IsVisible = false,
            Children =
            {
                new BoxView { HeightRequest = 1, Color = Brand.LightGrey },
                bar
            }
        };
    }

    View TabItem(AppSection section, string glyph, string text)
    {
        var icon = new Label
        {
            Text = glyph,
            FontFamily = "Lucide",
            FontSize = 22,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Brand.Charcoal
        };

        var label = new Label
        {
            Text = text,
            FontFamily = "InterMedium",
            FontSize = 11,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Brand.Charcoal,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var stack = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children = { icon, label }
        };

        // Accessibility: name the control after its visible label.
        SemanticProperties.SetDescription(stack, text);

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await NavigateAsync(section);
        stack.GestureRecognizers.Add(tap);

        // Registered so UpdateActiveSection can recolour both the icon and the text for this
        // section.
        _tabItems.Add((section, icon, label));
        return stack;
    }

    // ------------------------------------------------------------------ Misc

    void UpdateActiveSection()
    {
        // One Section value drives both lists, so the sidebar and the tab bar always show the same
        // active section.
        foreach (var (section, item, indicator) in _sidebarItems)
        {
            var active = section == Section;
            item.BackgroundColor = active ? Brand.SidebarItemActive : Colors.Transparent;
            indicator.IsVisible = active;
        }

        foreach (var (section, icon, text) in _tabItems)
        {
            var active = section == Section;
            var color = active ? Brand.CoralPressed : Brand.Charcoal;
            icon.TextColor = color;
            text.TextColor = color;
        }
    }

    async Task NavigateAsync(AppSection section)
    {
        // NavigateAsync does not set Section; the highlight changes only when Section is assigned
        // from outside this control.
        var navigator = Resolve<AppNavigator>(); // null in previews/tests
        if (navigator == null) return;
        await navigator.ShowSectionAsync(section);
    }
}
