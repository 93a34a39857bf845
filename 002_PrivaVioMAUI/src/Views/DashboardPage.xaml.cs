using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

public partial class DashboardPage : BasePage
{
    private readonly DashboardViewModel _viewModel;

    public DashboardPage(DashboardViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The figures reload only when the base page says a reload is due; the satisfaction
        // question is weighed after them, since it needs to know whether there are groups.
        if (ShouldReload()) await _viewModel.LoadCommand.ExecuteAsync(null);
        await _viewModel.CheckSatisfactionAsync();
    }

    protected override void OnWideChanged(bool isWide) =>
        ContentStack.Padding = isWide ? new Thickness(40, 32) : new Thickness(16, 20);
}
