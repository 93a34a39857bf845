using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Views;

namespace PrivaVio.MAUI;

/// <summary>Holds the shared button styles and opens the one window, on the sign-in page.</summary>
public partial class App : Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
    }

    // The same bar colours as AppNavigator gives every later root.
    protected override Window CreateWindow(IActivationState? activationState) =>
        new(new NavigationPage(_services.GetRequiredService<LoginPage>())
        {
            BarBackgroundColor = Brand.DeepTeal,
            BarTextColor = Colors.White
        });
}
