/*
 * Drives the sign-in flows end to end against a stubbed API and in-memory secure storage, then
 * checks which page is current and what the app sent. Each test starts from Begin, arms responses
 * with Api.On before the action that needs them, and reads the recorded request back with
 * Api.Sent. A command that opens a dialog is started without awaiting. The dialog is answered with
 * Press, and only then is the command task awaited, so the test never blocks on a prompt it still
 * has to answer.
 */
using System.Reflection;
using System.Web;
using Microsoft.Maui.Storage;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Views;
using PrivaVio.Stubs;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public class SessionTests
{
    /// <summary>The login page restores a session once per process: this is a new start.</summary>
    static async Task StartWithSavedSession(int profileStatus)
    {
        await Begin(signedIn: false);
        await SecureStorage.SetAsync("auth_token", "saved-token");
        await SecureStorage.SetAsync("user_id", Fixtures.Ann.ToString());
        // A 200 answer returns the fixture profile. Any other status returns an empty body with
        // that status, which is how a refused session is simulated.
        Api.On("GET", "account/me", profileStatus == 200 ? Fixtures.Profile() : new { }, profileStatus);
        Api.On("GET", "groups", Array.Empty<object>());
        // The flag is static, so it outlives a single test in the same process. Resetting it here
        // lets ShowLogin try the restore again.
        typeof(LoginViewModel).GetField("_restoreAttempted", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Get<AppNavigator>().ShowLogin();
    }

    [Fact]
    public async Task Saved_session_opens_the_dashboard_and_a_refused_one_stays_on_login()
    {
        await StartWithSavedSession(200);
        await Until(() => Current is DashboardPage, "the dashboard");
        // The restored token must go out as a bearer header, which shows the saved session was
        // used rather than a new login.
        Assert.Equal("Bearer saved-token", (await Api.Sent("GET", "account/me")).Authorization);

        await StartWithSavedSession(401);
        await Api.Sent("GET", "account/me");
        // The login page is current from the start, so the test waits on storage instead. The
        // token disappearing shows that the 401 was actually handled.
        await Until(() => SecureStorage.GetAsync("auth_token").Result is null, "the session cleared");
        Assert.IsType<LoginPage>(Current);
    }

    [Fact]
    public async Task Sign_in_opens_dashboard_and_stores_session()
    {
        await Begin(signedIn: false);
        await SignIn();
        await Until(() => Current is DashboardPage, "the dashboard");
        // SignIn fills and submits the login form, and the credentials it posted are read back
        // here.
        var sent = (await Api.Sent("POST", "auth/login")).Json;
        Assert.Equal("ann@example.com", sent.GetProperty("email").GetString());
        Assert.Equal("secret", sent.GetProperty("password").GetString());
        // The stubbed login answers with token-Ann, and that value must end up in secure storage.
        Assert.Equal("token-Ann", await SecureStorage.GetAsync("auth_token"));
    }

    [Fact]
    public async Task Sign_in_form_shows_why_it_was_refused()
    {
        await Begin(signedIn: false);
        var login = (LoginViewModel)Current.BindingContext;
        login.Email = "ann@example.com";
        // Only the email is filled in, so the command stops at local validation and no login
        // request is made.
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal(Get<ILocalizationService>().T("enter_email_password"), login.ErrorMessage);
        Assert.Empty(Api.Requests.Where(r => r.Path == "auth/login"));

        login.Password = "wrong";
        // The server's message for a 429 is shown exactly as returned, and the app stays on the
        // login page.
        Api.On("POST", "auth/login", new { message = "Too many attempts, wait a minute." }, 429);
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Too many attempts, wait a minute.", login.ErrorMessage);
        Assert.IsType<LoginPage>(Current);
    }

    [Fact]
    public async Task Google_sign_in_completes_through_the_loopback_redirect()
    {
        await Begin(signedIn: false);
        Api.On("GET", "auth/google/url", new { url = "https://accounts.example/o/auth" });
        Api.On("POST", "auth/google/complete", Fixtures.Login());
        // The launcher stub runs this hook instead of opening a browser. It plays the provider
        // redirecting back to the app's loopback listener.
        PlatformStubs.Launcher.OnOpen = async _ =>
        {
            // The browser follows the sign-in and is sent back to the app's own listener.
            var port = HttpUtility.ParseQueryString((await Api.Sent("GET", "auth/google/url")).Query)["port"];
            using var browser = new HttpClient();
            await browser.GetAsync($"http://127.0.0.1:{port}/google?code=c-1&state=s-1");
        };
        try
        {
            await ((LoginViewModel)Current.BindingContext).ContinueWithGoogleCommand.ExecuteAsync(null);
        }
        finally { PlatformStubs.Launcher.OnOpen = null; }
        // The code and state received on the redirect must reach auth/google/complete unchanged.
        var complete = (await Api.Sent("POST", "auth/google/complete")).Json;
        Assert.Equal("c-1", complete.GetProperty("code").GetString());
        Assert.Equal("s-1", complete.GetProperty("state").GetString());
        Assert.Contains("https://accounts.example/o/auth", PlatformStubs.Launcher.Opened);
        await Until(() => Current is DashboardPage, "the dashboard");
    }

    [Fact]
    public async Task Forgot_password_sends_the_address()
    {
        await Begin(signedIn: false);
        Api.On("POST", "auth/forgot-password", new { });
        var login = (LoginViewModel)Current.BindingContext;
        login.Email = "ann@example.com";
        // This is not awaited, because the command waits on a dialog that the next Press answers.
        var run = login.ForgotPasswordCommand.ExecuteAsync(null);
        await Press(Get<ILocalizationService>().T("forgot_password_send"));
        Assert.Equal("ann@example.com", (await Api.Sent("POST", "auth/forgot-password")).Json.GetProperty("email").GetString());
        // A second dialog follows the request, and pressing OK there lets the command finish.
        await Press(Get<ILocalizationService>().T("ok"));
        await run;
    }

    [Fact]
    public async Task Register_opens_the_dashboard_and_differing_passwords_are_refused()
    {
        await Begin(signedIn: false);
        Api.On("POST", "auth/register", Fixtures.Login("Ann"));
        await ((LoginViewModel)Current.BindingContext).NavigateToRegisterCommand.ExecuteAsync(null);
        var register = Assert.IsType<RegisterPage>(Current).BindingContext as RegisterViewModel;
        register!.DisplayName = " Ann ";
        register.Email = "ann@example.com";
        register.Password = "long-enough";
        // This differs from the password only in the case of its last letter, so the match check
        // must be case-sensitive.
        register.ConfirmPassword = "long-enougH";
        await register.RegisterCommand.ExecuteAsync(null);
        Assert.Equal(Get<ILocalizationService>().T("passwords_no_match"), register.ConfirmPasswordError);
        // The mismatch is caught on the form, and nothing is posted to the server.
        Assert.Empty(Api.Requests.Where(r => r.Path == "auth/register"));

        register.ConfirmPassword = "long-enough";
        await register.RegisterCommand.ExecuteAsync(null);
        var sent = (await Api.Sent("POST", "auth/register")).Json;
        // The padded display name goes out trimmed, together with the current language.
        Assert.Equal("Ann", sent.GetProperty("displayName").GetString());
        Assert.Equal("en", sent.GetProperty("language").GetString());
        await Until(() => Current is DashboardPage, "the dashboard");
    }

    [Fact]
    public async Task Sign_out_returns_to_login_and_clears_the_session()
    {
        await Begin();
        Api.On("GET", "account/me", Fixtures.Profile());
        await Get<AppNavigator>().ShowSectionAsync(AppSection.Settings);
        // Logout asks for confirmation first, and the localized logout button confirms it.
        var run = ((SettingsViewModel)Current.BindingContext).LogoutCommand.ExecuteAsync(null);
        await Press(Get<ILocalizationService>().T("logout"));
        await run;
        Assert.IsType<LoginPage>(Current);
        // Both the stored token and the in-memory user id must be cleared.
        Assert.Null(await SecureStorage.GetAsync("auth_token"));
        Assert.Null(Get<IAuthService>().CurrentUserId);
    }

    [Fact]
    public async Task Sections_open_their_pages_and_back_returns()
    {
        await Begin();
        Api.On("GET", "groups", new[] { Fixtures.Group() });
        Api.On("GET", "account/me", Fixtures.Profile());
        var navigator = Get<AppNavigator>();
        await navigator.ShowSectionAsync(AppSection.Groups);
        Assert.IsType<GroupsPage>(Current);
        await navigator.ShowSectionAsync(AppSection.Settings);
        Assert.IsType<SettingsPage>(Current);
        await navigator.ShowSectionAsync(AppSection.Dashboard);
        Assert.IsType<DashboardPage>(Current);

        // Register is pushed on top of the dashboard, so going back must land on the dashboard and
        // not on login.
        await navigator.PushRegisterAsync();
        await ((RegisterViewModel)Current.BindingContext).BackCommand.ExecuteAsync(null);
        Assert.IsType<DashboardPage>(Current);
    }
}

public static partial class Fixtures
{
    /// <summary>
    /// A fixed group id, so that routes and assertions can refer to the same group.
    /// </summary>
    public static readonly Guid Trip = Guid.Parse("00000000-0000-0000-0000-00000000f001");

    /// <summary>
    /// A minimal group list entry with that id, used as the groups response when the sections are
    /// opened.
    /// </summary>
    public static PrivaVio.Core.DTOs.GroupDto Group() => new(Trip, "Trip", "", "EUR", DateTime.UtcNow, 2, 0m, false);
}
