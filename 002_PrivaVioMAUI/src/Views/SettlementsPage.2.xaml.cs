using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace PrivaVio.MAUI.Views;

public partial class SettlementsPage : BasePage
{
    /// <summary>
    /// Assigned only in the constructor; OnWideChanged null-checks it because a width change could
    /// arrive before the constructor has set it.
    /// </summary>
    private CenteredContent _centered = null!;

    // Konstruktor med DI:
    public SettlementsPage(SettlementsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        // Starts with the wide padding; OnWideChanged swaps BasePadding later when the layout mode
        // flips.
        _centered = new CenteredContent(ContentScroll, ContentStack, maxWidth: 780, padding: new Thickness(40, 32));
    }

        // Reagerer på WIDE <-> COMPACT
    protected override void OnWideChanged(bool isWide)
    {

        // Endre den lokale basepadding
        if (_centered != null)
            _centered.BasePadding = isWide
                ? new Thickness(40, 32)
                : new Thickness(16, 20);

    }
}
