using Microsoft.Maui.Storage;
using PrivaVio.MAUI.Views;
using static PrivaVio.MAUI.Tests.TestApp;

namespace PrivaVio.MAUI.Tests;

public class SessionTests
{
    [Fact]
    public async Task Start_shows_login_and_sign_in_opens_dashboard()
    {
        Api.Reset();
        Api.On("GET", "auth/providers", new { google = false });
        Assert.IsType<LoginPage>(Current);
        Current.SendAppearing();
        await SignIn();
        await Until(() => Current is DashboardPage, "the dashboard");
        Assert.Equal("ann@example.com", Api.Sent("POST", "auth/login").Json.GetProperty("email").GetString());
        Assert.Equal("token-Ann", await SecureStorage.GetAsync("auth_token"));
    }
}
