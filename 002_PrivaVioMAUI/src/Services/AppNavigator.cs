/*
 * Drives screen navigation for the app's first window. Root changes replace the window's Page with
 * a fresh NavigationPage built by SetRoot. Push methods resolve a page from the service provider,
 * let a callback pass parameters through its view model, and push the page onto the current page's
 * Navigation. Every operation reads the first window of Application.Current, so a window must
 * exist before any call.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.ViewModels;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Views;
using PrivaVio.Core.DTOs;

namespace PrivaVio.MAUI.Services;

public class AppNavigator
{
    private readonly IServiceProvider _services;

    public AppNavigator(IServiceProvider services)
    {
        _services = services;
    }

    public Task PushRegisterAsync() => PushAsync<RegisterPage>();

    public Task PushSettingsAsync() => ShowSectionAsync(AppSection.Settings);

    public Task PushGroupDetailAsync(Guid groupId) =>
        PushAsync<GroupDetailPage>(page =>
        {
            // The id reaches the page only when its BindingContext is a GroupDetailViewModel;
            // otherwise the page is pushed without it.
            if (page.BindingContext is GroupDetailViewModel vm)
                vm.GroupId = groupId.ToString();
        });

    public Task PushAddExpenseAsync(string groupId, string? expenseId = null, Guid? activityId = null) =>
        PushAsync<AddExpensePage>(page =>
        {
            // InitializeAsync starts before the push and its task is not awaited, so the page can
            // appear while loading continues.
            if (page.BindingContext is AddExpenseViewModel vm)
                vm.InitializeAsync(groupId, expenseId, activityId);
        });

    public Task PushSettlementsAsync(string groupId) =>
        PushAsync<SettlementsPage>(page =>
        {
            if (page.BindingContext is SettlementsViewModel vm)
                vm.GroupId = groupId;
        });

    public Task PopAsync() => Navigation.PopAsync();

    public void ShowHome() =>
        SetRoot(new NavigationPage(_services.GetRequiredService<DashboardPage>()));

    /// <summary>
    /// Groups maps to the dashboard root, not GroupsPage; ShowSectionAsync(AppSection.Groups) is
    /// the route to GroupsPage.
    /// </summary>
    public void ShowGroups() => ShowHome();

    public void ShowLogin()
    {
        var login = _services.GetRequiredService<LoginPage>();
        SetRoot(new NavigationPage(login));
    }

    public async Task ShowSectionAsync(AppSection section)
    {
        // Only Dashboard, Groups and Settings have a root page; any other section value yields
        // null and the call does nothing.
        var rootType = section switch
        {
            AppSection.Dashboard => typeof(DashboardPage),
            AppSection.Groups => typeof(GroupsPage),
            AppSection.Settings => typeof(SettingsPage),
            _ => null
        };
        if (rootType is null)
            return;

        // Already on this tab/root: just pop to its top. Swapping the root would
        // rebuild the page and retrigger OnAppearing (refetch + reanimate), i.e. the
        // "jerk" seen on repeated taps on a Reports tile or the Groups tab.
        var window = Application.Current?.Windows.FirstOrDefault();
        if (window?.Page is NavigationPage np
            && np.Navigation.NavigationStack.Count > 0
            && np.Navigation.NavigationStack[0].GetType() == rootType)
        {
            // Example: a stack [GroupsPage, GroupDetailPage] is popped back to GroupsPage without
            // animation; a stack holding only GroupsPage is left untouched.
            if (np.Navigation.NavigationStack.Count > 1)
                await np.PopToRootAsync(false);
            return;
        }

        var page = (Page)_services.GetRequiredService(rootType);
        SetRoot(new NavigationPage(page));
    }

    /// <summary>
    /// Starts adding an expense: uses the only active group directly, asks which
    /// group to use when there are several, and offers to create one when there is none.
    /// </summary>
    public async Task StartAddExpenseAsync()
    {
        var api = _services.GetRequiredService<IApiService>();
        var dialogs = _services.GetRequiredService<IDialogService>();
        var loc = _services.GetRequiredService<ILocalizationService>();

        // A null reply becomes an empty list; archived groups are dropped and the rest are sorted
        // by name, which is also the order shown in the picker.
        var groups = (await api.GetAsync<List<GroupDto>>("groups") ?? [])
            .Where(g => !g.IsArchived)
            .OrderBy(g => g.Name)
            .ToList();

        if (groups.Count == 0)
        {
            // With cancelText null the dialog offers only the new-group button; a true result
            // opens the Groups section instead of expense entry.
            var create = await dialogs.ConfirmAsync(
                loc.T("add_expense"), loc.T("add_expense_needs_group"),
                loc.T("new_group"), cancelText: null, destructive: false,
                kind: DialogKind.Info);
            if (create)
                await ShowSectionAsync(AppSection.Groups);
            return;
        }

        Guid groupId;
        if (groups.Count == 1)
        {
            groupId = groups[0].Id;
        }
        else
        {
            // Each option's key is the group Id as a string, so the chosen key is parsed back into
            // a Guid below.
            string? choice = await dialogs.ChooseAsync(
                loc.T("choose_group"),
                groups.Select(g => new DialogOption(
                    g.Id.ToString(), g.Name, "\uE1A4", false,
                    loc.Plural("n_members", g.MemberCount) + " · " + g.Currency)),
                loc.T("choose_group_hint"));
            // A dismissed picker returns null; both that and an unparsable key end the flow
            // without navigating.
            if (choice is null || !Guid.TryParse(choice, out groupId))
                return;
        }

        await PushAddExpenseAsync(groupId.ToString());
    }

    // ---- helpers ----------------------------------------------------------

    private static void SetRoot(NavigationPage page)
    {
        // Every root gets the same bar styling; replacing window.Page discards the previous root
        // and its whole stack.
        page.BarBackgroundColor = Brand.DeepTeal;
        page.BarTextColor = Colors.White;
        var window = Application.Current?.Windows.FirstOrDefault()
            ?? throw new InvalidOperationException("No application window.");
        window.Page = page;
    }

    private async Task PushAsync<TPage>(Action<TPage>? configure = null)
        where TPage : Page
    {
        var page = _services.GetRequiredService<TPage>();
        // configure runs before the push, so view-model values are in place before the page
        // appears.
        configure?.Invoke(page);
        await Navigation.PushAsync(page);
    }

    private static INavigation Navigation
    {
        get
        {
            var window = Application.Current?.Windows.FirstOrDefault();
            return window?.Page?.Navigation
                ?? throw new InvalidOperationException("No navigation page.");
        }
    }
}
