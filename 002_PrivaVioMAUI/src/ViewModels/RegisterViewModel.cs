/*
 * Backs the registration form, checking every field locally before calling the auth service and
 * giving each field its own error property so several problems can show at once. Only when all
 * checks pass does it set IsBusy and call RegisterAsync, navigating home on success. Google
 * sign-in and the ShowGoogle option behave the same as on the login screen, and Back pops the
 * navigation stack.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

public partial class RegisterViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private readonly AppNavigator _navigator;

    public RegisterViewModel(
        IAuthService authService,
        ILocalizationService localization,
        AppNavigator navigator) : base(localization)
    {
        _authService = authService;
        _navigator = navigator;
    }

    [ObservableProperty]
    private string email = string.Empty;

    [ObservableProperty]
    private string displayName = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string confirmPassword = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string displayNameError = string.Empty;

    [ObservableProperty]
    private string emailError = string.Empty;

    [ObservableProperty]
    private string passwordError = string.Empty;

    [ObservableProperty]
    private string confirmPasswordError = string.Empty;

    [ObservableProperty]
    private bool showGoogle = false;

    [RelayCommand]
    private async Task RegisterAsync()
    {
        if (IsBusy) return;
        // All messages are cleared first so errors from an earlier attempt do not linger beside
        // new ones.
        ErrorMessage = string.Empty;
        DisplayNameError = string.Empty;
        EmailError = string.Empty;
        PasswordError = string.Empty;
        ConfirmPasswordError = string.Empty;

        // Failures only clear this flag instead of returning, so every invalid field gets its
        // message in one pass.
        bool valid = true;
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            DisplayNameError = T("field_required");
            valid = false;
        }
        // An address that passes IsValid but is on an owned mailbox domain gets email_reserved
        // rather than email_invalid.
        if (!EmailAddressRules.IsValid(Email) || EmailAddressRules.IsOwnedMailboxDomain(Email))
        {
            EmailError = EmailAddressRules.IsOwnedMailboxDomain(Email)
                ? T("email_reserved")
                : T("email_invalid");
            valid = false;
        }
        // Length counts untrimmed characters, so "1234567" (7) is too short. The confirmation is
        // only compared once the length passes, so at most one of the two password errors appears.
        if (Password.Length < 8)
        {
            PasswordError = T("password_too_short");
            valid = false;
        }
        else if (Password != ConfirmPassword)
        {
            ConfirmPasswordError = T("passwords_no_match");
            valid = false;
        }

        // Invalid input never reaches the service and IsBusy is never set.
        if (!valid) return;

        IsBusy = true;
        try
        {
            // Email and display name are trimmed; the password is sent as typed.
            var success = await _authService.RegisterAsync(Email.Trim(), Password, DisplayName.Trim());
            if (success)
                _navigator.ShowHome();
            else
                ErrorMessage = T("register_failed");
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            ErrorMessage = T("error_generic");
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task LoadSignInOptionsAsync()
    {
        // An exception here simply hides the Google option.
        try { ShowGoogle = await _authService.IsGoogleAvailableAsync(); }
        catch { ShowGoogle = false; }
    }

    [RelayCommand]
    private async Task ContinueWithGoogleAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            GoogleSignInResult result = await _authService.SignInWithGoogleAsync();
            // Success needs a non-null Response; cancellation stays silent, and other failures
            // show ErrorKey or google_failed.
            if (result.Response is not null)
                _navigator.ShowHome();
            else if (!result.Cancelled)
                ErrorMessage = T(result.ErrorKey ?? "google_failed");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task BackAsync() => _navigator.PopAsync();
}
