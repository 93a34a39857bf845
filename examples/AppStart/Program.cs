// Starts the app the way its Windows head does, with the platform's part played by the stand-ins
// in stubs/: MauiProgram builds the app, App creates its window, the first page appears.
// The API address comes from PRIVAVIO_API or the api_base_url preference, as ApiService reads it.
using Microsoft.Maui.Controls;
using PrivaVio.Stubs;

PlatformStubs.Install(Path.Combine(Path.GetTempPath(), "privavio-start"));
var window = new StubPlatformApplication(PrivaVio.MAUI.MauiProgram.CreateMauiApp()).Window;
var page = window.Page is NavigationPage nav ? nav.CurrentPage : window.Page!;
page.SendAppearing();
await Task.Delay(500);

page = window.Page is NavigationPage now ? now.CurrentPage : window.Page!;
Console.WriteLine($"Window shows {page.GetType().Name}: {page.Title}");
