/*
 * Shows one group's detail through its view model, reloading it when the page reappears and
 * widening the padding on wide layouts.
 */
using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

public partial class GroupDetailPage : BasePage
{
    private bool _appearedOnce;

    public GroupDetailPage(GroupDetailViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // & calls ShouldReload every time, even on the first appearance, which never reloads; an
        // empty GroupId also skips the load, and the load is started without being awaited.
        if (_appearedOnce & ShouldReload() && BindingContext is GroupDetailViewModel vm && !string.IsNullOrEmpty(vm.GroupId))
            _ = vm.LoadGroupDetailCommand.ExecuteAsync(null);
        _appearedOnce = true;
    }

    protected override void OnWideChanged(bool isWide) =>
        ContentStack.Padding = isWide ? new Thickness(40, 32) : new Thickness(16, 20);
}
