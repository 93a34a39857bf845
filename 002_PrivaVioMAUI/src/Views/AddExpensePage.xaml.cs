/*
 * Binds the add-expense page to its injected view model and widens the content padding once
 * BasePage reports a wide width.
 */
using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

public partial class AddExpensePage : BasePage
{
    public AddExpensePage(AddExpenseViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override void OnWideChanged(bool isWide) =>
        ContentStack.Padding = isWide ? new Thickness(40, 32) : new Thickness(16, 20);
}
