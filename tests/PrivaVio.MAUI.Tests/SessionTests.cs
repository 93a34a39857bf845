using Microsoft.Maui.Storage;
using PrivaVio.MAUI.Views;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public class SessionTests
{
    [Fact]
    public async Task Sign_in_opens_dashboard_and_stores_session()
    {
        await Begin(signedIn: false);
        await SignIn();
        await Until(() => Current is DashboardPage, "the dashboard");
        Assert.Equal("ann@example.com", (await Api.Sent("POST", "auth/login")).Json.GetProperty("email").GetString());
        Assert.Equal("token-Ann", await SecureStorage.GetAsync("auth_token"));
    }

    [Fact]
    public async Task Forgot_password_sends_the_address()
    {
        await Begin(signedIn: false);
        Api.On("POST", "auth/forgot-password", new { });
        var login = Get<ViewModels.LoginViewModel>();
        login.Email = "ann@example.com";
        var run = login.ForgotPasswordCommand.ExecuteAsync(null);
        await Press("Send link");
        Assert.Equal("ann@example.com", (await Api.Sent("POST", "auth/forgot-password")).Json.GetProperty("email").GetString());
        await Press("OK");
        await run;
    }
}
