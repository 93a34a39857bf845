using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivaVio.MAUI.Tests;

/// <summary>
/// The app as its Windows head starts it (MauiProgram, App, one window), with the platform's part
/// played by stubs/ and the API by <see cref="FakeApi"/> on 127.0.0.1. One per test run.
/// </summary>
public static class TestApp
{
    public static FakeApi Api { get; }
    public static MauiApp Maui { get; }
    public static Window Window { get; }

    static TestApp()
    {
        PlatformStubs.Install(Directory.CreateTempSubdirectory("privavio-tests").FullName);
        Api = new FakeApi();
        Preferences.Default.Set("api_base_url", Api.BaseUrl);
        Maui = MauiProgram.CreateMauiApp();
        var app = Maui.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new StubPlatformApplication(Maui.Services, app);
        Window = (Window)app.CreateWindow(new ActivationState(new MauiContext(Maui.Services)));
    }

    public static T Get<T>() where T : notnull => Maui.Services.GetRequiredService<T>();

    /// <summary>The page the window shows now (the top of its navigation stack).</summary>
    public static Page Current => Window.Page is NavigationPage nav ? nav.CurrentPage : Window.Page!;

    /// <summary>The dialog shown on top, if any.</summary>
    public static DialogPage? Dialog => Window.Page?.Navigation.ModalStack.LastOrDefault() as DialogPage;

    /// <summary>Waits until a condition holds (the app's work runs on its own tasks).</summary>
    public static async Task Until(Func<bool> condition, string what, int ms = 5000)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(20);
        }
    }

    /// <summary>Waits for a dialog and presses its button with this text, as a user would.</summary>
    public static async Task Press(string buttonText)
    {
        await Until(() => Dialog is not null, "a dialog");
        var button = Descendants(Dialog!).OfType<Button>().First(b => b.Text == buttonText);
        button.SendClicked();
    }

    /// <summary>Signs in a user through the app's own login, ready for the next test.</summary>
    public static async Task SignIn(string name = "Ann")
    {
        Api.On("POST", "auth/login", Fixtures.Login(name));
        var login = Get<ViewModels.LoginViewModel>();
        login.Email = "ann@example.com";
        login.Password = "secret";
        await login.LoginCommand.ExecuteAsync(null);
    }

    public static IEnumerable<Element> Descendants(Element root) =>
        root is IVisualTreeElement tree
            ? tree.GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c))
            : [];
}
