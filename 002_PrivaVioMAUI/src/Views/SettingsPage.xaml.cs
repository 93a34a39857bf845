/*
 * Binds the settings view model and runs its load command when the page appears and ShouldReload
 * allows; wide layouts get 40 by 32 padding instead of 16 by 20.
 */
using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

public partial class SettingsPage : BasePage
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (!ShouldReload()) return;
        if (BindingContext is SettingsViewModel vm) vm.LoadCommand.Execute(null);
    }

    protected override void OnWideChanged(bool isWide) =>
        ContentStack.Padding = isWide ? new Thickness(40, 32) : new Thickness(16, 20);
}
