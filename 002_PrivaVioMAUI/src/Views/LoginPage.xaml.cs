using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

public partial class LoginPage : BasePage
{
    public LoginPage(LoginViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // The form keeps a fixed width, centered, instead of stretching across
        // a wide window.
        new CenteredContent(FormScroll, FormStack, 372, new Thickness(24, 48));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is LoginViewModel viewModel)
        {
            // Skip the form when a session can be restored, then load the
            // available sign-in methods.
            await viewModel.TryRestoreSessionAsync();
            await viewModel.LoadSignInOptionsAsync();
        }
    }

    protected override void OnWideChanged(bool isWide) =>
        RootGrid.ColumnDefinitions[0].Width = isWide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
}
