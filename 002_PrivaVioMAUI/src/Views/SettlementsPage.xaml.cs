/*
 * Binds the injected settlements view model and hands the scroll view and stack to a
 * CenteredContent helper, whose base padding then follows wide or narrow layout changes.
 */
using System.Runtime.CompilerServices;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

public partial class SettlementsPage : BasePage
{
    private CenteredContent _centered;

    public SettlementsPage(SettlementsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _centered = new CenteredContent(ContentScroll, ContentStack, 780,
            new Thickness(40, 32));
    }

    protected override void OnWideChanged(bool isWide)
    {
        // Before the constructor assigns _centered, a call here changes no padding.
        if (_centered != null) _centered.BasePadding = isWide ? new Thickness(40, 32) : new Thickness(16, 20);
    }
}
