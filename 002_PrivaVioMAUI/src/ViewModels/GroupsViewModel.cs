/*
 * Loads the groups list from the API, sorts it by name ignoring case, and splits it into active
 * and archived card collections for the page. It also sets flags for each section and the empty
 * state, plus a count subtitle. Card images load in the background and are set on the main thread
 * once the cards already exist. The create and join flows reload the list and then open the new
 * group's detail page, while add-expense is handed to the navigator.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Models;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

/// <summary>
/// Fetches the user's groups, splits them into active and
/// archived sections, and resolves a card image for each. Also drives the three header
/// actions (new group / join by code / add expense).
/// </summary>
public partial class GroupsViewModel : ViewModelBase
{
    private readonly IApiService _apiService;
    private readonly IAuthService _authService;
    private readonly IDialogService _dialogs;
    private readonly AppDialogs _appDialogs;
    private readonly AppNavigator _navigator;

    [ObservableProperty] private bool isRefreshing;
    [ObservableProperty] private string subtitle = string.Empty;
    [ObservableProperty] private bool hasActive;
    [ObservableProperty] private bool hasArchived;

    /// <summary>Set once the first fetch against <c>/groups</c> has finished.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty))] private bool isLoaded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEmpty))] private bool isEmpty;
    [ObservableProperty] private string loadError = string.Empty;

    /// <summary>
    /// This is true only once a fetch has finished and its last update left IsEmpty set. Both
    /// source flags raise a change notification for it.
    /// </summary>
    public bool ShowEmpty => IsLoaded && IsEmpty;

    public ObservableCollection<GroupCard> ActiveGroups { get; } = new();
    public ObservableCollection<GroupCard> ArchivedGroups { get; } = new();

    public GroupsViewModel(IApiService apiService, IAuthService authService,
        IDialogService dialogs, AppDialogs appDialogs, ILocalizationService localization,
        AppNavigator navigator)
        : base(localization)
    {
        _apiService = apiService;
        _authService = authService;
        _dialogs = dialogs;
        _appDialogs = appDialogs;
        _navigator = navigator;
    }

    [RelayCommand]
    private async Task LoadGroupsAsync()
    {
        // This guard makes a call that arrives while a load is in flight return at once without
        // fetching.
        if (IsBusy) return;
        IsBusy = true;
        LoadError = string.Empty;
        try
        {
            List<GroupDto>? dtos = await _apiService.GetAsync<List<GroupDto>>("groups");
            // If the fetch fails, the existing cards and flags stay as they were and only
            // LoadError is set. The finally block still clears the busy and refresh flags.
            if (dtos is null)
            {
                LoadError = _apiService.LastError ?? T("error_connection");
                return;
            }

            ActiveGroups.Clear();
            ArchivedGroups.Clear();

            // For example, groups "beta", "Alpha" and an archived "Gamma" give ActiveGroups Alpha
            // then beta, and ArchivedGroups just Gamma.
            foreach (GroupDto dto in dtos.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                GroupCard card = ToCard(dto);
                if (dto.IsArchived) ArchivedGroups.Add(card);
                else ActiveGroups.Add(card);
            }

            HasActive = ActiveGroups.Count > 0;
            HasArchived = ArchivedGroups.Count > 0;
            // IsEmpty counts every returned group, so a user who has only archived groups does not
            // get the empty state.
            IsEmpty = dtos.Count == 0;
            Subtitle = IsEmpty
                ? T("groups_subtitle_empty")
                : string.Format(T("groups_subtitle"), ActiveGroups.Count, ArchivedGroups.Count);
        }
        finally
        {
            IsBusy = false;
            // These flags are reset on every exit, including the early return after a failed fetch
            // and any exception.
            IsRefreshing = false;
            IsLoaded = true;
        }
    }

    // "n members · currency" + balance footer. The image is loaded asynchronously and
    // assigned back in on the main thread.
    private GroupCard ToCard(GroupDto dto)
    {
        string? imageUrl = _authService.ResolveAvatarUrl(dto.ImageUrl);
        var card = new GroupCard
        {
            Source = dto,
            MetaText = $"{Localization.Plural("n_members", dto.MemberCount)} · {dto.Currency}",
            TotalText = Math.Abs(dto.MyBalance) < 0.005m
                ? T("group_settled")
                : string.Format(T(dto.MyBalance > 0 ? "group_you_receive" : "group_you_pay"),
                    Localization.FormatMoney(Math.Abs(dto.MyBalance), dto.Currency)),
            ArchivedText = T("group_archived"),
        };

        if (!string.IsNullOrWhiteSpace(imageUrl))
            _ = LoadCardImageAsync(card, imageUrl);

        return card;
    }

    private static async Task LoadCardImageAsync(GroupCard card, string url)
    {
        var image = await RemoteImages.LoadAsync(url);
        // The assignment is posted to the main thread because the await may resume off it.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => card.Image = image);
    }

    [RelayCommand]
    private async Task NavigateToGroupDetailAsync(GroupCard group) =>
        await _navigator.PushGroupDetailAsync(group.Id);

    [RelayCommand]
    private async Task CreateGroupAsync()
    {
        AppDialogs.GroupFormResult? form = await _appDialogs.GroupFormAsync(
            T("new_group"), T("create_group_cta"),
            currency: _authService.CurrentUser?.PreferredCurrency ?? Localization.CurrentCurrency);
        if (form is null) return;

        var request = new CreateGroupRequest(form.Name, form.Description, form.Currency,
            form.Kind, form.StartDate, form.EndDate, form.Budget);
        GroupDto? created = await _apiService.PostAsync<CreateGroupRequest, GroupDto>(
            "groups", request);
        if (created is null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
        // The list is reloaded before navigating so that the new group is present on return. If a
        // load is already running, the busy guard skips this reload.
        await LoadGroupsAsync();
        await _navigator.PushGroupDetailAsync(created.Id);
    }

    [RelayCommand]
    private async Task JoinGroupAsync()
    {
        GroupDto? joined = await _appDialogs.JoinGroupAsync();
        if (joined is null) return; // Cancelled, or the code didn't resolve — the dialog said why.

        await LoadGroupsAsync();

        // Go straight to the group: joining "OK" and landing on the list reads like the
        // screen was refreshed rather than anything having changed.
        await _navigator.PushGroupDetailAsync(joined.Id);
    }

    [RelayCommand]
    private Task AddExpenseAsync() => _navigator.StartAddExpenseAsync();
}
