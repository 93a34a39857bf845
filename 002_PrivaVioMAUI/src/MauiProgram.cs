using Microsoft.Extensions.DependencyInjection;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Services;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Views;

namespace PrivaVio.MAUI;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        // The font files (Lucide, InterRegular/Medium/SemiBold, PoppinsSemiBold) are not shipped,
        // so none is registered and text falls back to the system font.
        builder.UseMauiApp<App>();

        var services = builder.Services;
        // Services and dialogs keep the session, caches, queues and events for the whole run.
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<IFeedbackPrompts, FeedbackPrompts>();
        services.AddSingleton<IReviewService, ReviewService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IStoreBilling, NoStoreBilling>();
        services.AddSingleton<IDataSyncService, DataSyncService>();
        services.AddSingleton<IOfflineExpenseQueue, OfflineExpenseQueue>();
        services.AddSingleton<AppNavigator>();
        services.AddSingleton<InAppPurchases>();
        services.AddSingleton<AppDialogs>();
        services.AddSingleton<OverviewMailDialog>();
        services.AddSingleton<PrintDialog>();
        services.AddSingleton<FeedbackDialogs>();

        // Every push resolves a fresh page with a fresh view model.
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<GroupsViewModel>();
        services.AddTransient<GroupDetailViewModel>();
        services.AddTransient<AddExpenseViewModel>();
        services.AddTransient<SettlementsViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<RegisterViewModel>();
        services.AddTransient<DashboardPage>();
        services.AddTransient<GroupsPage>();
        services.AddTransient<GroupDetailPage>();
        services.AddTransient<AddExpensePage>();
        services.AddTransient<SettlementsPage>();
        services.AddTransient<SettingsPage>();
        services.AddTransient<LoginPage>();
        services.AddTransient<RegisterPage>();

        return builder.Build();
    }
}
