/*
 * Keeps the signed-in user's session: a bearer token, user id and profile held in memory, mirrored
 * to SecureStorage and passed to IApiService so later requests are authenticated. Login,
 * registration and Google sign-in all end in ApplySessionAsync, which stores the token and applies
 * the user's language and currency. TryRestoreSessionAsync rebuilds the same state at startup from
 * storage and the server. Assigning the private _currentUser property also writes the profile to
 * SecureStorage in the background, so profile updates reach the copy used on the next start.
 */
using System.Text.Json;
using PrivaVio.Core.DTOs;
using Microsoft.Maui.Storage;

namespace PrivaVio.MAUI.Services;

public interface IAuthService
{
    bool IsAuthenticated { get; }
    string? CurrentUserId { get; }
    UserDto? CurrentUser { get; }
    string? LastLoginError { get; }
    bool LastLoginWasConnectionError { get; }
    string LastEmail { get; }
    void ForgetLastEmail();
    Task<bool> LoginAsync(string email, string password);
    Task<bool> IsGoogleAvailableAsync();
    Task<GoogleSignInResult> SignInWithGoogleAsync();
    Task<bool> RegisterAsync(string email, string password, string displayName);
    Task LogoutAsync();
    Task<bool> TryRestoreSessionAsync();
    Task<UserDto?> GetProfileAsync();
    Task<bool> UpdateProfileAsync(string displayName);
    Task<bool> ChangePasswordAsync(string currentPassword, string newPassword);
    Task<bool> UpdatePreferencesAsync(string? language, string? currency);
    Task<UserDto?> UploadAvatarAsync(string filePath);
    Task<bool> DeleteAvatarAsync();
    Task<(bool Ok, string? Error)> UpdatePaymentDetailsAsync(string iban, string holderName);
    Task<(bool Ok, string? Error)> UpdatePaymentLinkAsync(string? link);
    string? ResolveAvatarUrl(string? avatarUrl);
}

public class AuthService : IAuthService
{
    private readonly IApiService _apiService;
    private readonly ILocalizationService _localization;

    private string? _token;
    private string? _userId;
    private UserDto? _currentUserValue;

    private const string TokenKey = "auth_token";
    private const string UserIdKey = "user_id";
    private const string ProfileKey = "user_profile";
    private const string LastEmailKey = "last_login_email";

    /// <summary>
    /// The setter starts SaveProfileAsync without awaiting it, and a null value removes the stored
    /// profile. Writes that must not be saved again go to _currentUserValue directly.
    /// </summary>
    private UserDto? _currentUser
    {
        get => _currentUserValue;
        set { _currentUserValue = value; _ = SaveProfileAsync(value); }
    }

    public AuthService(IApiService apiService, ILocalizationService localization)
    {
        _apiService = apiService;
        _localization = localization;
    }

    /// <summary>
    /// Authentication is judged by the token alone.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(_token);
    public string? CurrentUserId => _userId;
    public UserDto? CurrentUser => _currentUser;

    /// <summary>Reason for the last failed login (for the login error label).</summary>
    public string? LastLoginError { get; private set; }

    /// <summary>True when the last failed login was a connection problem, not wrong credentials.</summary>
    public bool LastLoginWasConnectionError { get; private set; }

    public string LastEmail
    {
        get
        {
            // Preferences failures are swallowed here and in the two helpers below, so an
            // unreadable value reads as empty.
            try
            {
                return Preferences.Default.Get(LastEmailKey, string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    public void ForgetLastEmail()
    {
        try
        {
            Preferences.Default.Remove(LastEmailKey);
        }
        catch
        {
        }
    }

    private static void RememberEmail(string email)
    {
        try
        {
            Preferences.Default.Set(LastEmailKey, email.Trim());
        }
        catch
        {
        }
    }

    public async Task<bool> LoginAsync(string email, string password)
    {
        var request = new LoginRequest(email.Trim(), password);
        var response = await _apiService.PostAsync<LoginRequest, LoginResponse>("auth/login", request);
        // No response and no status code means no HTTP reply arrived, which is reported as a
        // connection problem rather than bad credentials.
        LastLoginWasConnectionError = response is null && _apiService.LastStatusCode is null;
        // Only a 429 reply carries the server's message into LastLoginError; other failures leave
        // it null. Both properties are reset on every attempt, including successful ones.
        LastLoginError = response is null && _apiService.LastStatusCode == 429 ? _apiService.LastError : null;

        if (response is null)
        {
            return false;
        }

        await ApplySessionAsync(response);
        // The untrimmed email is passed here, but RememberEmail trims it before saving.
        RememberEmail(email);
        return true;
    }

    public Task<bool> IsGoogleAvailableAsync() => GoogleSignIn.IsAvailableAsync(_apiService);

    public async Task<GoogleSignInResult> SignInWithGoogleAsync()
    {
        var result = await GoogleSignIn.SignInAsync(_apiService, _localization.CurrentLanguage);
        // Only a result with a Response starts a session; the result is returned unchanged either
        // way, so the caller can inspect other outcomes.
        if (result.Response is not null)
        {
            await ApplySessionAsync(result.Response);
            RememberEmail(result.Response.Email);
        }
        return result;
    }

    public async Task<bool> RegisterAsync(string email, string password, string displayName)
    {
        var request = new RegisterRequest(email.Trim(), password, displayName.Trim(),
            _localization.CurrentLanguage, _localization.CurrentCurrency);
        var response = await _apiService.PostAsync<RegisterRequest, LoginResponse>("auth/register", request);
        if (response is null)
            return false;

        await ApplySessionAsync(response);
        RememberEmail(email);
        return true;
    }

    public async Task LogoutAsync()
    {
        // In-memory state is cleared first; assigning null to _currentUser also starts a removal
        // of the stored profile alongside the explicit removal below.
        _token = null;
        _userId = null;
        _currentUser = null;
        _apiService.ClearAuthToken();

        SecureStorage.Remove(TokenKey);
        SecureStorage.Remove(UserIdKey);
        SecureStorage.Remove(ProfileKey);

        // Cached groups of this account are dropped together with the session.
        GroupCache.Clear();
        await Task.CompletedTask;
    }

    public async Task<bool> TryRestoreSessionAsync()
    {
        string? token;
        string? userId;
        string? profileJson;
        try
        {
            // Any storage exception is logged through CrashLog, and the restore stops with the
            // service signed out.
            token = await SecureStorage.GetAsync(TokenKey);
            userId = await SecureStorage.GetAsync(UserIdKey);
            profileJson = await SecureStorage.GetAsync(ProfileKey);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return false;
        }

        // Both token and user id are required; the profile is optional.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(userId))
            return false;

        _token = token;
        _userId = userId;
        _apiService.SetAuthToken(token);

        // Keep the last known profile so startup doesn't flash "Guest"/logged-out
        // while /account/me is in flight (or fails on a slow connection).
        if (!string.IsNullOrEmpty(profileJson))
        {
            try
            {
                // Assigned to the backing field so that the profile just read is not written back
                // to storage.
                _currentUserValue = JsonSerializer.Deserialize<UserDto>(profileJson);
            }
            catch
            {
                _currentUserValue = null;
            }
        }

        var profile = await GetProfileAsync();
        if (profile is not null)
            return true;

        // Success keeps the session. 401 or 403 means the token was rejected, so a full logout
        // also clears storage. Any other failure keeps the session if a cached profile exists and
        // applies its language and currency. Otherwise only the in-memory session is dropped, and
        // the stored token and id stay for the next attempt.
        var code = _apiService.LastStatusCode;
        if (code is 401 or 403)
        {
            await LogoutAsync();
            return false;
        }

        if (_currentUserValue is not null)
        {
            await _localization.InitializeFromPreferencesAsync(
                _currentUserValue.PreferredLanguage, _currentUserValue.PreferredCurrency);
            return true;
        }

        _token = null;
        _userId = null;
        _apiService.ClearAuthToken();
        return false;
    }

    private static async Task SaveProfileAsync(UserDto? profile)
    {
        try
        {
            // Storage errors are swallowed because this runs unawaited from the _currentUser
            // setter.
            if (profile is null)
                SecureStorage.Remove(ProfileKey);
            else
                await SecureStorage.SetAsync(ProfileKey, JsonSerializer.Serialize(profile));
        }
        catch
        {
        }
    }

    public async Task<UserDto?> GetProfileAsync()
    {
        // On success the profile replaces the cached one and its preferences are applied; on
        // failure the cached profile is kept and callers read LastStatusCode.
        var profile = await _apiService.GetAsync<UserDto>("account/me");
        if (profile is not null)
        {
            _currentUser = profile;
            await _localization.InitializeFromPreferencesAsync(
                profile.PreferredLanguage, profile.PreferredCurrency);
        }
        return profile;
    }

    public async Task<bool> UpdateProfileAsync(string displayName)
    {
        var result = await _apiService.PutAsync<UpdateProfileRequest, UserDto>(
            "account/profile", new UpdateProfileRequest(displayName));
        if (result is null)
            return false;

        _currentUser = result;
        return true;
    }

    public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        // Only a non-null reply counts as success; its content is ignored.
        var result = await _apiService.PutAsync<ChangePasswordRequest, object>(
            "account/password", new ChangePasswordRequest(currentPassword, newPassword));
        return result is not null;
    }

    public async Task<bool> UpdatePreferencesAsync(string? language, string? currency)
    {
        var result = await _apiService.PutAsync<UpdatePreferencesRequest, UserDto>(
            "account/preferences", new UpdatePreferencesRequest(language, currency));
        if (result is null)
            return false;

        _currentUser = result;
        await _localization.InitializeFromPreferencesAsync(result.PreferredLanguage, result.PreferredCurrency);
        return true;
    }

    public async Task<UserDto?> UploadAvatarAsync(string filePath)
    {
        var result = await _apiService.PostMultipartAsync<UserDto>("account/avatar", filePath, "file");
        if (result is not null) _currentUser = result;
        return result;
    }

    public async Task<bool> DeleteAvatarAsync()
    {
        var ok = await _apiService.DeleteAsync("account/avatar");
        if (ok && _currentUser is not null)
            _currentUser = _currentUser with { AvatarUrl = null };
        return ok;
    }

    public async Task<(bool Ok, string? Error)> UpdatePaymentDetailsAsync(string iban, string holderName)
    {
        // The error code (err_iban_invalid) is carried to the VM, which maps it locally.
        var result = await _apiService.PutAsync<UpdatePaymentDetailsRequest, UserDto>(
            "account/payment-details", new UpdatePaymentDetailsRequest(iban, holderName));
        if (result is null) return (false, _apiService.LastError);
        // On success the error part is null, and the returned profile is cached and persisted.
        _currentUser = result;
        return (true, null);
    }

    public async Task<(bool Ok, string? Error)> UpdatePaymentLinkAsync(string? link)
    {
        var result = await _apiService.PutAsync<UpdatePaymentLinkRequest, UserDto>(
            "account/payment-link",
            new UpdatePaymentLinkRequest(string.IsNullOrWhiteSpace(link) ? null : link.Trim()));
        if (result is null)
        {
            // The payment_link_invalid code is translated here, unlike the IBAN case; any other
            // failure returns LastError as is.
            var err = _apiService.LastErrorCode == "payment_link_invalid"
                ? _localization.T("err_payment_link") : _apiService.LastError;
            return (false, err);
        }
        _currentUser = result;
        return (true, null);
    }

    public string? ResolveAvatarUrl(string? avatarUrl)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl)) return null;
        if (avatarUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return avatarUrl; // legacy remote
        // Example: with an ApiRoot ending in "/", the slash is trimmed, so "/avatars/a.png" is
        // appended without a double slash.
        return _apiService.ApiRoot.TrimEnd('/') + avatarUrl; // server-absolute path → real server
    }

    private async Task ApplySessionAsync(LoginResponse response)
    {
        _token = response.Token;
        _userId = response.UserId.ToString();
        // The profile is built from the login reply with one constructor argument left null; this
        // assignment also persists it.
        _currentUser = new UserDto(response.UserId, response.Email, response.DisplayName,
            response.IsPremium, null, response.PreferredLanguage, response.PreferredCurrency,
            response.AvatarUrl);
        _apiService.SetAuthToken(_token);

        // Both keys must be written, because TryRestoreSessionAsync restores nothing unless token
        // and user id are both present.
        await SecureStorage.SetAsync(TokenKey, _token);
        await SecureStorage.SetAsync(UserIdKey, _userId);

        await _localization.InitializeFromPreferencesAsync(response.PreferredLanguage, response.PreferredCurrency);
    }
}
