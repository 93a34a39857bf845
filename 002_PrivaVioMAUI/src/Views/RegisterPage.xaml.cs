/*
 * Binds the registration view model, hands the scroll view and form to CenteredContent at a 412
 * width, and loads sign-in options every time the page appears.
 */
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

public partial class RegisterPage : BasePage
{
    public RegisterPage(RegisterViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        new CenteredContent(FormScroll, FormStack, 412, new Thickness(24, 40));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is RegisterViewModel viewModel) await viewModel.LoadSignInOptionsAsync();
    }

    /// <summary>
    /// When wide, the first root column takes a star share of the width; when narrow, it collapses
    /// to zero.
    /// </summary>
    protected override void OnWideChanged(bool isWide) =>
        RootGrid.ColumnDefinitions[0].Width = isWide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
}
