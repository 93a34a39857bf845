using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.Core.DTOs;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

/// <summary>
/// The add/edit expense screen: AppNavigator pushes it and starts InitializeAsync with the group,
/// and optionally the expense to edit and the activity to add it to.
/// </summary>
public partial class AddExpenseViewModel : ViewModelBase
{
    /// <summary>A one-time repeat preset for the next expense form, e.g. "monthly" for a new recurring cost.</summary>
    public static string? NextRepeatPreset { get; set; }

    private readonly IApiService _apiService;
    private readonly IDialogService _dialogs;

    [ObservableProperty] private string groupId = string.Empty;
    [ObservableProperty] private string? expenseId;
    [ObservableProperty] private Guid? activityId;
    [ObservableProperty] private string? repeatPreset;
    [ObservableProperty] private GroupDetailDto? groupDetail;
    [ObservableProperty] private string groupName = string.Empty;

    public AddExpenseViewModel(IApiService apiService, IDialogService dialogs, ILocalizationService localization)
        : base(localization)
    {
        _apiService = apiService;
        _dialogs = dialogs;
    }

    public async Task InitializeAsync(string groupId, string? expenseId = null, Guid? activityId = null)
    {
        GroupId = groupId;
        ExpenseId = expenseId;
        ActivityId = activityId;
        // The preset applies to this form only.
        RepeatPreset = NextRepeatPreset;
        NextRepeatPreset = null;
        IsBusy = true;
        try
        {
            GroupDetail = await _apiService.GetAsync<GroupDetailDto>($"groups/{groupId}");
            if (GroupDetail is null) { await _dialogs.ErrorAsync(_apiService.LastError); return; }
            GroupName = GroupDetail.Name;
        }
        finally { IsBusy = false; }
    }
}
