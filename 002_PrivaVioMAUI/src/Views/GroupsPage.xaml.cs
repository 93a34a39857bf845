/*
 * Lists groups through its view model, loading them each time the page appears and ShouldReload
 * allows, and widening the padding on wide layouts.
 */
using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

public partial class GroupsPage : BasePage
{
    private readonly GroupsViewModel _viewModel;

    public GroupsPage(GroupsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!ShouldReload()) return;
        // Awaited inside async void, so OnAppearing returns to its caller before loading finishes.
        await _viewModel.LoadGroupsCommand.ExecuteAsync(null);
    }

    protected override void OnWideChanged(bool isWide) =>
        ContentStack.Padding = isWide ? new Thickness(40, 32) : new Thickness(16, 20);
}
