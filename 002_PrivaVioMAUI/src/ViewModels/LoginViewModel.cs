/*
 * Backs the sign-in screen, prefilling Email from the auth service's LastEmail and offering
 * password login, Google sign-in, a forgot-password dialog and a route to registration. Each
 * command except the register route returns at once while IsBusy is set, and the login, restore
 * and Google commands set IsBusy themselves for the duration of their call. Each outcome either
 * calls the navigator's ShowHome or writes a message into ErrorMessage for the view to show.
 * Session restore is guarded by a static flag, so every instance shares it.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Dialogs;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private readonly AppNavigator _navigator;
    private readonly AppDialogs _appDialogs;

    public LoginViewModel(
        IAuthService authService,
        ILocalizationService localization,
        AppNavigator navigator,
        AppDialogs appDialogs) : base(localization)
    {
        _authService = authService;
        _navigator = navigator;
        _appDialogs = appDialogs;
        Email = authService.LastEmail;
    }

    /// <summary>
    /// Static, so the restore is tried at most once per process even if the view model is created
    /// again; it is set before the await, so a second call made during the restore also returns
    /// early.
    /// </summary>
    private static bool _restoreAttempted;

    public async Task TryRestoreSessionAsync()
    {
        if (_restoreAttempted || IsBusy) return;
        _restoreAttempted = true;
        IsBusy = true;
        try
        {
            var restored = await _authService.TryRestoreSessionAsync();
            if (restored) _navigator.ShowHome();
        }
        catch (Exception ex)
        {
            // A failed restore is logged and swallowed, leaving the user on the login screen.
            CrashLog.Write(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [ObservableProperty]
    private string email = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private bool showGoogle = false;

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Blank or whitespace-only fields stop here before any service call, and IsBusy is left
        // unset.
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = T("enter_email_password");
            return;
        }
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Only the email is trimmed; the password is sent exactly as typed.
            var success = await _authService.LoginAsync(Email.Trim(), Password);
            // On failure a connection error takes precedence; otherwise the service's own
            // LastLoginError text is shown, falling back to the invalid_credentials key when it is
            // null.
            if (success)
            {
                Password = string.Empty;
                _navigator.ShowHome();
            }
            else if (_authService.LastLoginWasConnectionError)
                ErrorMessage = T("error_connection");
            else
                ErrorMessage = _authService.LastLoginError ?? T("invalid_credentials");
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
        // Any exception hides the Google option rather than surfacing an error.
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
            // A non-null Response means success; a cancelled attempt shows no message; anything
            // else shows ErrorKey or google_failed. There is no catch here, so exceptions
            // propagate after IsBusy is reset.
            if (result.Response is not null)
                _navigator.ShowHome();
            else if (!result.Cancelled)
                ErrorMessage = T(result.ErrorKey ?? "google_failed");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ForgotPasswordAsync()
    {
        // Does not set IsBusy itself; the current Email is passed on to the dialog.
        if (IsBusy) return;
        ErrorMessage = string.Empty;
        await _appDialogs.ForgotPasswordAsync(Email);
    }

    [RelayCommand]
    private async Task NavigateToRegisterAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            await _navigator.PushRegisterAsync();
        }
        catch (Exception ex)
        {
            // The exception's raw message is shown, not a keyed text.
            ErrorMessage = ex.Message;
        }
    }
}
