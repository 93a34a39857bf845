// Starts the app the way its Windows head does, with the platform's part played by the stand-ins
// in stubs/: MauiProgram builds the app, App creates its window, the first page appears, all on the
// stand-in's UI thread.
// The API address comes from PRIVAVIO_API or the api_base_url preference, as ApiService reads it;
// with neither, the preference points at a server on this machine.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PrivaVio.Stubs;

PlatformStubs.Install(Path.Combine(Path.GetTempPath(), "privavio-start"));
if (Environment.GetEnvironmentVariable("PRIVAVIO_API") is null)
    Preferences.Default.Set("api_base_url", "http://127.0.0.1:5080/api/");
await PlatformStubs.Ui.Run(async () =>
{
    var window = new StubPlatformApplication(PrivaVio.MAUI.MauiProgram.CreateMauiApp()).Window;
    var page = window.Page is NavigationPage nav ? nav.CurrentPage : window.Page!;
    page.SendAppearing();
    await Task.Delay(500);

    page = window.Page is NavigationPage now ? now.CurrentPage : window.Page!;
    // A page's title stands in its PageHeader.
    var title = page.GetVisualTreeDescendants().OfType<PrivaVio.MAUI.Controls.PageHeader>().FirstOrDefault()?.Title;
    Console.WriteLine($"Window shows {page.GetType().Name}: {title ?? page.Title}");
});
