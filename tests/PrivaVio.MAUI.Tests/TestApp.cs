using System.Net;
using System.Reflection;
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
/// played by stubs/ and the API by <see cref="FakeApi"/> on 127.0.0.1. One per test run; it and each
/// test from <see cref="Begin"/> on run on the stand-in's UI thread, as a user's taps do.
/// </summary>
public static class TestApp
{
    public static FakeApi Api { get; }
    public static MauiApp Maui { get; }
    public static Window Window { get; }

    static TestApp()
    {
        // No test reaches a host outside this machine: anything not on 127.0.0.1 goes to a closed
        // local port and fails at once (the update feed's fixed address among them).
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", true);
        PlatformStubs.Install(Directory.CreateTempSubdirectory("privavio-tests").FullName);
        Api = new FakeApi();
        Preferences.Default.Set("api_base_url", Api.BaseUrl);
        MauiApp maui = null!;
        Window window = null!;
        PlatformStubs.Ui.Run(() =>
        {
            maui = MauiProgram.CreateMauiApp();
            window = new StubPlatformApplication(maui).Window;
            return Task.CompletedTask;
        }).Wait();
        (Maui, Window) = (maui, window);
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
        Button? Find() => Dialog is { } d ? Descendants(d).OfType<Button>().FirstOrDefault(b => b.Text == buttonText) : null;
        await Until(() => Find() is not null, "a dialog button " + buttonText);
        Find()!.SendClicked();
    }

    /// <summary>
    /// A clean start for a test: no dialog open, no primed answers or recorded requests, and the
    /// user signed in on the dashboard (or signed out on the login page). The test goes on on the UI
    /// thread: its awaits, and those of the helper that calls this, come back there.
    /// </summary>
    public static Task Begin(bool signedIn = true)
    {
        SynchronizationContext.SetSynchronizationContext(PlatformStubs.Ui);
        return PlatformStubs.Ui.Run(() => Start(signedIn));
    }

    static async Task Start(bool signedIn)
    {
        while (Window.Page?.Navigation.ModalStack.Count > 0)
            await Window.Page.Navigation.PopModalAsync(false);
        Api.Reset();
        Api.On("GET", "auth/providers", new { google = false });
        await Get<Services.IAuthService>().LogoutAsync();
        Get<Services.AppNavigator>().ShowLogin();
        if (signedIn)
        {
            await SignIn();
            // The dashboard's own loading ends first, so none of its answers lands in the test's.
            await Until(() => Current.BindingContext is ViewModels.DashboardViewModel { IsLoaded: true, IsBusy: false }, "the dashboard");
        }
        Api.Requests.Clear();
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

    /// <summary>Taps the option row of the chooser on top whose label starts with this text.</summary>
    public static async Task Choose(string label)
    {
        Border? Find() => Dialog is { } d ? Descendants(d).OfType<Border>()
            .FirstOrDefault(b => SemanticProperties.GetDescription(b)?.StartsWith(label) == true) : null;
        await Until(() => Find() is not null, "an option " + label);
        Tap(Find()!);
    }

    /// <summary>Taps a view as a user would (its first tap gesture).</summary>
    public static void Tap(View view) =>
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(view.GestureRecognizers.OfType<TapGestureRecognizer>().First(), [view, null]);

    public static IEnumerable<Element> Descendants(Element root) =>
        root is IVisualTreeElement tree
            ? tree.GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c))
            : [];
}
