/*
 * Backs the settings screen. It loads the signed-in user's profile, plan, update state and
 * feedback preference into observable properties, and its commands save each section through the
 * auth, API, purchase and update services. LoadAsync fills the form and ends by calling
 * LoadPlanAsync, checking for updates and reading the satisfaction flag. Most commands follow one
 * shape: validate locally, set IsBusy and clear StatusMessage, call a service, then report through
 * SetStatus or a field error, with IsBusy reset in finally. Purchase and update events from the
 * services rerun LoadPlanAsync and ApplyUpdateState on the main thread.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Localization;
using PrivaVio.Core.Utilities;
using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Dialogs;
using Microsoft.Maui.Graphics;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private readonly IUpdateService _updateService;
    private readonly IDialogService _dialogs;
    private readonly AppNavigator _navigator;
    private readonly IFeedbackPrompts _feedback;
    private readonly IReviewService _review;
    private readonly FeedbackDialogs _feedbackDialogs;
    private readonly IApiService _api;
    private readonly InAppPurchases _purchases;
    /// <summary>
    /// Set only while LoadAsync copies the stored satisfaction flag into AskSatisfaction, so
    /// OnAskSatisfactionChanged does not write that same value back through the feedback service.
    /// </summary>
    private bool _loadingSatisfaction;

    [ObservableProperty] private ImageSource? avatarImage;
    [ObservableProperty] private bool hasAvatar;

    /// <summary>
    /// Stays at true unless LoadAsync gets a non-null stored value from the feedback service.
    /// </summary>
    [ObservableProperty] private bool askSatisfaction = true;

    // Public so compiled bindings can resolve the expression path at runtime.
    public bool CanRateApp => StoreLinks.RatePage() != null;

    /// <summary>
    /// The NotifyPropertyChangedFor on hasPassword raises this property's change event too, so
    /// bindings to either value stay in step.
    /// </summary>
    public bool NeedsFirstPassword => !HasPassword;

    [ObservableProperty] private string displayName = string.Empty;
    [ObservableProperty] private string email = string.Empty;

    /// <summary>
    /// Starts true, so the current-password field is required until a profile says otherwise.
    /// ChangePasswordAsync sets it to true after a first password is stored.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsFirstPassword))]
    private bool hasPassword = true;

    [ObservableProperty] private LanguageOption? selectedLanguage;
    [ObservableProperty] private CurrencyOption? selectedCurrency;

    [ObservableProperty] private string currentPassword = string.Empty;
    [ObservableProperty] private string newPassword = string.Empty;
    [ObservableProperty] private string confirmNewPassword = string.Empty;
    [ObservableProperty] private string displayNameError = string.Empty;

    /// <summary>
    /// Shown in the form produced by IbanValidator.Format, both after loading and after a
    /// successful save.
    /// </summary>
    [ObservableProperty] private string iban = string.Empty;
    [ObservableProperty] private string ibanHolderName = string.Empty;
    [ObservableProperty] private string ibanError = string.Empty;
    /// <summary>
    /// True when either an IBAN or a payment link is stored, not only an IBAN.
    /// RemovePaymentDetailsAsync sets it back to false.
    /// </summary>
    [ObservableProperty] private bool hasIban;
    [ObservableProperty] private string paymentLink = string.Empty;
    [ObservableProperty] private string paymentLinkError = string.Empty;
    /// <summary>
    /// Last payment link known to be stored. SavePaymentDetailsAsync compares the trimmed
    /// PaymentLink with it to skip an unchanged link, and RemovePaymentDetailsAsync clears the link
    /// remotely only when this is non-empty.
    /// </summary>
    private string _savedPaymentLink = string.Empty;

    /// <summary>
    /// Per-field messages for ChangePasswordAsync; each is reset at the start of a new attempt.
    /// </summary>
    [ObservableProperty] private string currentPasswordError = string.Empty;
    [ObservableProperty] private string newPasswordError = string.Empty;
    [ObservableProperty] private string confirmPasswordError = string.Empty;

    /// <summary>
    /// An empty value means no banner. HasStatus is derived from it, and DismissStatus clears it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string statusMessage = string.Empty;

    /// <summary>
    /// SetStatus assigns this before StatusMessage, so the colours and icon are already correct
    /// when the banner appears.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBackground), nameof(StatusForeground), nameof(StatusIcon))]
    private bool isStatusError;

    [ObservableProperty] private string planName = string.Empty;
    [ObservableProperty] private string planDetail = string.Empty;
    [ObservableProperty] private bool hasPlanInfo;
    /// <summary>
    /// LoadPlanAsync rebuilds this with one described line per purchase. HasPurchases mirrors
    /// whether it is non-empty.
    /// </summary>
    public ObservableCollection<string> PurchaseLines { get; } = new();
    [ObservableProperty] private bool hasPurchases;
    [ObservableProperty] private bool canBuyPro;
    [ObservableProperty] private bool canRestorePurchases;
    [ObservableProperty] private string manageInStoreText = string.Empty;
    [ObservableProperty] private bool canManageInStore;
    [ObservableProperty] private bool canOpenWebPlan;
    [ObservableProperty] private bool showStoreTerms;

    /// <summary>
    /// Built by LoadPlanAsync from the store hints plus a line that is always added.
    /// </summary>
    [ObservableProperty] private string planFootnote = string.Empty;

    [ObservableProperty] private bool updateAvailable;
    [ObservableProperty] private string updateBanner = string.Empty;
    [ObservableProperty] private string currentVersionLabel = string.Empty;
    /// <summary>
    /// Incremented on each ApplyAvatar call. A background avatar load applies its image only if no
    /// newer call has happened since the load started.
    /// </summary>
    private int _avatarRequest;

    public ObservableCollection<LanguageOption> Languages { get; } = new();
    public ObservableCollection<CurrencyOption> Currencies { get; } = new();

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);
    public Color StatusBackground => IsStatusError ? Brand.DangerTint : Brand.SuccessTint;
    public Color StatusForeground => IsStatusError ? Brand.Danger : Brand.SuccessText;
    /// <summary>
    /// The icon glyph is chosen by IsStatusError, in the same way as the two colours above.
    /// </summary>
    public string StatusIcon => IsStatusError ? "\uE07B" : "\uE226";

    /// <summary>
    /// Wires the service events, fills the language and currency lists, then calls ApplyUpdateState
    /// once. The version label is therefore set before LoadAsync runs.
    /// </summary>
    public SettingsViewModel(IAuthService authService, ILocalizationService localization,
        IUpdateService updateService, IDialogService dialogs, AppNavigator navigator,
        IFeedbackPrompts feedback, IReviewService review, FeedbackDialogs feedbackDialogs, IApiService api,
        InAppPurchases purchases)
        : base(localization)
    {
        _api = api;
        _purchases = purchases;
        // The purchase handler holds only a weak reference, so the InAppPurchases event does not
        // keep this view model alive. After the view model has been collected, the next event
        // removes the handler.
        var weak = new WeakReference<SettingsViewModel>(this);
        // Declared as null first so the lambda can refer to itself when it unsubscribes.
        EventHandler? onPurchase = null;
        onPurchase = (_, _) =>
        {
            // The plan reload is marshalled to the main thread, because it sets bound properties
            // and collections.
            if (weak.TryGetTarget(out var vm)) MainThread.BeginInvokeOnMainThread(() => vm.LoadPlanAsync());
            else purchases.PurchasesChanged -= onPurchase!;
        };
        purchases.PurchasesChanged += onPurchase;
        _feedback = feedback;
        _review = review;
        _feedbackDialogs = feedbackDialogs;
        _authService = authService;
        _updateService = updateService;
        _dialogs = dialogs;
        _navigator = navigator;

        foreach (var language in localization.Languages) Languages.Add(language);
        foreach (var currency in localization.Currencies) Currencies.Add(currency);

        // Each update state change reapplies the version label and banner on the main thread.
        _updateService.StateChanged += (_, _) => MainThread.BeginInvokeOnMainThread(ApplyUpdateState);

        ApplyUpdateState();
    }

    /// <summary>
    /// isError selects the danger or success colours and icon for the banner.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        IsStatusError = isError;
        StatusMessage = message;
    }

    /// <summary>
    /// Refreshes the plan card from the purchase service's account info. A null result hides the
    /// card and leaves the other plan fields as they were. Any exception is logged and swallowed,
    /// so a failure here does not break LoadAsync or the restore command.
    /// </summary>
    private async Task LoadPlanAsync()
    {
        try
        {
            var me = await _purchases.GetMeAsync();
            HasPlanInfo = me != null;
            if (me != null)
            {
                PlanName = me.HasPro ? "PrivaVio Pro" : T("iap_plan_free");
                // An unknown or missing ProVia value falls through to the free hint, which is
                // formatted with the values 10 and 50.
                PlanDetail = me.ProVia switch
                {
                    "own" => T("iap_pro_via_own"),
                    "club" => T("iap_pro_via_club"),
                    "legacy" => T("iap_pro_via_legacy"),
                    _ => string.Format(T("iap_free_hint"), 10, 50)
                };
                PurchaseLines.Clear();
                foreach (var p in me.Purchases) PurchaseLines.Add(_purchases.Describe(p));
                HasPurchases = PurchaseLines.Count > 0;

                var inApp = _purchases.StoreSupported;
                // First entitlement with a store management page (platform aware).
                var managed = me.Purchases.FirstOrDefault(p => p.Active && InAppPurchases.ManageUri(p) != null);
                // Kept for ManageInStoreAsync, which does nothing while this is null.
                _storeManageUri = managed == null ? null : InAppPurchases.ManageUri(managed);
                CanManageInStore = _storeManageUri != null;
                // With no managed purchase, the current store's name is used; otherwise the name
                // of the store the purchase came from.
                ManageInStoreText = string.Format(T("iap_manage_in"),
                    managed == null ? _purchases.StoreName : InAppPurchases.StoreNameOf(managed));
                CanRestorePurchases = inApp;
                // Availability is queried only when the store is supported and the user lacks Pro,
                // because && short-circuits.
                CanBuyPro = inApp && !me.HasPro && await _purchases.IsAvailableAsync();
                CanOpenWebPlan = PlanLimits.CanLinkToWebPurchase;
                ShowStoreTerms = inApp && _purchases.IsAppStore;

                // Which store (platform) subscriptions come from decides the wording, so Android
                // users are never pointed at the App Store and the other way around.
                var appStore = (inApp && _purchases.IsAppStore)
                    || me.Purchases.Any(p => p.Source == "app_store");
                var googlePlay = (inApp && !_purchases.IsAppStore)
                    || me.Purchases.Any(p => p.Source == "google_play");
                // Example: on a device whose store is not the App Store, with one purchase whose
                // Source is app_store, both flags are true. The footnote then holds both cancel
                // hints, followed by the always-free line.
                var hints = new List<string>();
                if (googlePlay) hints.Add(T("iap_cancel_hint"));
                if (appStore) hints.Add(T("iap_cancel_hint_ios"));
                // This line is added in every case, so the footnote is never empty once plan info
                // exists.
                hints.Add(T("settle_always_free"));
                PlanFootnote = string.Join(" ", hints);

                if (inApp) _purchases.SyncQuietlyAsync();
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    /// <summary>
    /// Only opens the purchase flow. This command does not reload the plan itself.
    /// </summary>
    [RelayCommand]
    private Task BuyProAsync() => _purchases.ShowProAsync();

    [RelayCommand]
    private async Task RestorePurchasesAsync()
    {
        IsBusy = true;
        try
        {
            await _purchases.RestoreAsync();
        }
        finally
        {
            IsBusy = false;
        }
        await LoadPlanAsync();
    }

    private Uri? _storeManageUri;

    [RelayCommand]
    private async Task ManageInStoreAsync()
    {
        if (_storeManageUri == null) return;
        try
        {
            await Launcher.Default.OpenAsync(_storeManageUri);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    [RelayCommand]
    private async Task OpenWebPlanAsync()
    {
        // Checks the same flag that sets CanOpenWebPlan, so the command does nothing when linking
        // is not allowed.
        if (!PlanLimits.CanLinkToWebPurchase) return;
        try
        {
            await Launcher.Default.OpenAsync(new Uri("https://sharedcosts.example/app/#/billing"));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var freshUser = await _authService.GetProfileAsync();
            var profile = freshUser ?? _authService.CurrentUser;
            if (profile != null)
            {
                DisplayName = profile.DisplayName;
                Email = profile.Email;
                HasPassword = profile.HasPassword;
                ApplyAvatar(profile.AvatarUrl);
                Iban = IbanValidator.Format(profile.Iban);
                IbanHolderName = profile.IbanHolderName ?? string.Empty;
                HasIban = !string.IsNullOrWhiteSpace(profile.Iban) || !string.IsNullOrWhiteSpace(profile.PaymentLink);
                PaymentLink = _savedPaymentLink = profile.PaymentLink ?? string.Empty;
                // An unknown language or currency code falls back to en or EUR. First throws if
                // that entry is missing from the list.
                SelectedLanguage = Languages.FirstOrDefault(l => l.Code == profile.PreferredLanguage)
                                    ?? Languages.First(l => l.Code == "en");
                SelectedCurrency = Currencies.FirstOrDefault(c => c.Code == profile.PreferredCurrency)
                                    ?? Currencies.First(c => c.Code == "EUR");
            }
            else
            {
                // FirstOrDefault may leave either selection null here, and SavePreferencesAsync
                // then returns without saving.
                SelectedLanguage = Languages.FirstOrDefault(l => l.Code == Localization.CurrentLanguage);
                SelectedCurrency = Currencies.FirstOrDefault(c => c.Code == Localization.CurrentCurrency);
                ApplyAvatar(null);
            }

            await LoadPlanAsync();
            // Passes false, while the manual check in CheckUpdatesAsync passes true.
            // ApplyUpdateState follows because the result is read back from the service's
            // properties.
            await _updateService.CheckForUpdatesAsync(false);
            ApplyUpdateState();

            var enabled = await _feedback.GetSatisfactionEnabledAsync();
            if (enabled != null)
            {
                _loadingSatisfaction = true;
                AskSatisfaction = enabled.Value;
                _loadingSatisfaction = false;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        // When updates are store managed, the command only opens the update; IsBusy and the banner
        // are left untouched.
        if (_updateService.IsStoreManaged)
        {
            await _updateService.OpenUpdateAsync();
            return;
        }

        IsBusy = true;
        StatusMessage = string.Empty;
        try
        {
            await _updateService.CheckForUpdatesAsync(true);
            ApplyUpdateState();
            // The message reflects UpdateAvailable as just set by ApplyUpdateState.
            SetStatus(UpdateAvailable ? T("update_available") : T("up_to_date"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UpdateNowAsync() => await _updateService.OpenUpdateAsync();

    /// <summary>
    /// Copies the update service's state into bindable text. Example: version 1.4 with build 27
    /// gives the translated version word followed by "1.4 (27)". The banner stays empty unless an
    /// update is flagged and Latest is non-null.
    /// </summary>
    private void ApplyUpdateState()
    {
        CurrentVersionLabel = $"{T("version")} {_updateService.CurrentVersion} ({_updateService.CurrentBuild})";
        UpdateAvailable = _updateService.UpdateAvailable;
        UpdateBanner = UpdateAvailable && _updateService.Latest != null
            ? string.Format(T("update_available_detail"), _updateService.Latest.LatestVersion)
            : string.Empty;
    }

    [RelayCommand]
    private async Task ChangeAvatarAsync()
    {
        try
        {
            var result = await MediaPicker.Default.PickPhotoAsync(PhotoPicking.Avatar(T("profile_photo")));
            if (result == null) return;
            IsBusy = true;
            StatusMessage = string.Empty;

            // The fixed base name means each upload overwrites the previous cached copy; only the
            // extension follows the picked file.
            var localPath = Path.Combine(FileSystem.CacheDirectory, "avatar_upload" + Path.GetExtension(result.FileName));
            // Both streams are disposed before the upload, so the file is complete and closed when
            // UploadAvatarAsync reads it.
            await using (var source = await result.OpenReadAsync())
            await using (var dest = File.Create(localPath))
                await source.CopyToAsync(dest);

            var updated = await _authService.UploadAvatarAsync(localPath);
            if (updated != null)
            {
                // RemoteImages is notified after each successful avatar upload, avatar removal and
                // name save.
                RemoteImages.NotifyProfileChanged();
                ApplyAvatar(updated.AvatarUrl);
                SetStatus(T("photo_saved"));
            }
            else
            {
                SetStatus(T("photo_failed"), true);
            }
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveAvatarAsync()
    {
        // Declining returns before any state changes; the dialog uses destructive styling.
        var confirmed = await _dialogs.ConfirmAsync(T("remove_photo"), T("confirm_remove_photo"), T("remove_photo"), destructive: true);
        if (!confirmed) return;

        IsBusy = true;
        StatusMessage = string.Empty;
        try
        {
            // Success is reported as a bool. An exception is not caught here and propagates after
            // IsBusy is reset.
            if (await _authService.DeleteAvatarAsync())
            {
                RemoteImages.NotifyProfileChanged();
                ApplyAvatar(null);
                SetStatus(T("photo_removed"));
            }
            else
            {
                SetStatus(T("error_generic"), true);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        DisplayNameError = string.Empty;
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            DisplayNameError = T("field_required");
            return;
        }

        IsBusy = true;
        StatusMessage = string.Empty;
        try
        {
            var ok = await _authService.UpdateProfileAsync(DisplayName.Trim());
            if (ok)
            {
                RemoteImages.NotifyProfileChanged();
                SetStatus(T("profile_saved"));
            }
            else SetStatus(T("error_generic"), true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SavePaymentDetailsAsync()
    {
        IbanError = string.Empty;
        PaymentLinkError = string.Empty;
        var hasIbanText = !string.IsNullOrWhiteSpace(Iban);
        // Computed before any save, against the last stored value. A link that differs only by
        // surrounding spaces counts as unchanged.
        var linkChanged = PaymentLink.Trim() != _savedPaymentLink;
        // Example: a blank IBAN with a link set passes. IBAN text that IsValid rejects fails even
        // when a link is set.
        if ((!hasIbanText && string.IsNullOrWhiteSpace(PaymentLink)) || (hasIbanText && !IbanValidator.IsValid(Iban)))
        {
            IbanError = T("iban_invalid");
            return;
        }

        IsBusy = true;
        StatusMessage = string.Empty;
        try
        {
            if (hasIbanText)
            {
                // A blank holder name falls back to the display name, which then appears in the
                // holder field after saving.
                var holder = string.IsNullOrWhiteSpace(IbanHolderName) ? DisplayName : IbanHolderName.Trim();
                var (ok, error) = await _authService.UpdatePaymentDetailsAsync(Iban, holder);
                if (!ok)
                {
                    IbanError = error ?? T("error_generic");
                    // Returning here skips the link save, so a rejected IBAN leaves the link
                    // unsent. The finally block still clears IsBusy.
                    return;
                }
                Iban = IbanValidator.Format(Iban);
                IbanHolderName = holder;
            }
            if (linkChanged)
            {
                var (ok, error) = await _authService.UpdatePaymentLinkAsync(PaymentLink);
                if (!ok)
                {
                    PaymentLinkError = error ?? T("error_generic");
                    return;
                }
                // The displayed link is replaced by the one CurrentUser now holds, which may
                // differ from the typed text. It becomes empty if CurrentUser is null.
                PaymentLink = _savedPaymentLink = _authService.CurrentUser?.PaymentLink ?? string.Empty;
            }
            // Reached only when every call that was attempted succeeded.
            HasIban = true;
            SetStatus(T("payment_details_saved"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemovePaymentDetailsAsync()
    {
        var confirmed = await _dialogs.ConfirmAsync(T("remove_payment_details"), T("confirm_remove_payment_details"), T("remove_payment_details"), destructive: true);
        if (!confirmed) return;

        IsBusy = true;
        try
        {
            var (ok, error) = await _authService.UpdatePaymentDetailsAsync(null, null);
            // The link call is made only when a link was stored.
            if (ok && !string.IsNullOrEmpty(_savedPaymentLink))
            {
                (ok, error) = await _authService.UpdatePaymentLinkAsync(null);
            }
            if (ok)
            {
                Iban = string.Empty;
                IbanHolderName = string.Empty;
                PaymentLink = _savedPaymentLink = string.Empty;
                HasIban = false;
                SetStatus(T("payment_details_removed"));
            }
            else
            {
                SetStatus(error ?? T("error_generic"), true);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SavePreferencesAsync()
    {
        // A null selection, possible after LoadAsync without a profile, makes this return without
        // any message.
        if (SelectedLanguage == null || SelectedCurrency == null) return;
        IsBusy = true;
        StatusMessage = string.Empty;
        try
        {
            var ok = await _authService.UpdatePreferencesAsync(SelectedLanguage.Code, SelectedCurrency.Code);
            if (ok)
            {
                OnPropertyChanged("L");
                // Rerun because CurrentVersionLabel and UpdateBanner are built from translated
                // text.
                ApplyUpdateState();
                SetStatus(T("preferences_saved"));
            }
            else
            {
                SetStatus(T("error_generic"), true);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        CurrentPasswordError = string.Empty;
        NewPasswordError = string.Empty;
        ConfirmPasswordError = string.Empty;

        var valid = true;
        // Required only when a password already exists, so a user setting a first password skips
        // this check.
        if (HasPassword && string.IsNullOrWhiteSpace(CurrentPassword))
        {
            CurrentPasswordError = T("field_required");
            valid = false;
        }
        if (NewPassword.Length < 8)
        {
            NewPasswordError = T("password_too_short");
            valid = false;
        }
        else if (NewPassword != ConfirmNewPassword)
        {
            ConfirmPasswordError = T("passwords_no_match");
            valid = false;
        }
        if (!valid) return;

        IsBusy = true;
        StatusMessage = string.Empty;
        try
        {
            // When a password already exists, the current one is verified server
            // side. Otherwise (first password) no current password is required.
            var ok = await _authService.ChangePasswordAsync(HasPassword ? CurrentPassword : string.Empty, NewPassword);
            if (ok)
            {
                HasPassword = true;
                CurrentPassword = string.Empty;
                NewPassword = string.Empty;
                ConfirmNewPassword = string.Empty;
                SetStatus(T("password_changed"));
            }
            else
            {
                // A failed change is always shown on the current-password field, including for a
                // first password, where that field is hidden from the requirement.
                CurrentPasswordError = T("password_change_failed");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        var confirmed = await _dialogs.ConfirmAsync(T("logout"), T("confirm_logout"), T("logout"), null, false, null, DialogKind.Question);
        if (!confirmed) return;
        await _authService.LogoutAsync();
        _navigator.ShowLogin();
    }

    [RelayCommand]
    private void DismissStatus() => StatusMessage = string.Empty;

    /// <summary>
    /// Generated hook for AskSatisfaction changes. Each user toggle starts a save without awaiting
    /// it, and a failure shows later through SaveAskSatisfactionAsync.
    /// </summary>
    partial void OnAskSatisfactionChanged(bool value)
    {
        if (_loadingSatisfaction) return;
        _ = SaveAskSatisfactionAsync(value);
    }

    /// <summary>
    /// Resolves the URL through the auth service, sets HasAvatar at once, then loads the image in
    /// the background. Example: if the load for request 3 finishes after another call has raised
    /// the counter to 4, its image is dropped. A null image also leaves the previous AvatarImage in
    /// place.
    /// </summary>
    private void ApplyAvatar(string? avatarUrl)
    {
        var resolved = _authService.ResolveAvatarUrl(avatarUrl);
        HasAvatar = !string.IsNullOrWhiteSpace(resolved);
        // Incremented before the no-avatar branch as well, so clearing the avatar also invalidates
        // any load still running.
        var request = ++_avatarRequest;
        if (!HasAvatar)
        {
            AvatarImage = null;
            return;
        }
        // Header assets (bearer token) can't be fetched by the bitmap loader.
        _ = Task.Run(async () =>
        {
            ImageSource? image = await RemoteImages.LoadAsync(resolved!);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (request == _avatarRequest && image != null) AvatarImage = image;
            });
        });
    }

    [RelayCommand]
    private Task SendFeedbackAsync() => _feedbackDialogs.ShowFormAsync();

    [RelayCommand]
    private async Task RateAppAsync()
    {
        // Shows the generic error dialog when the rate page could not be opened.
        if (!await _review.OpenRatePageAsync())
            await _dialogs.ErrorAsync();
    }

    [RelayCommand]
    private Task ShareAppAsync() => _feedbackDialogs.SharePrivaVioAsync();

    /// <summary>
    /// Only a failed save produces a message; success is silent.
    /// </summary>
    private async Task SaveAskSatisfactionAsync(bool value)
    {
        if (await _feedback.SetSatisfactionEnabledAsync(value)) return;
        SetStatus(T("error_connection"), true);
    }

    [RelayCommand]
    private async Task OpenTermsAsync()
    {
        // Only a Dutch app goes to the Dutch terms; English gets the English document.
        var page = Localization.CurrentLanguage.StartsWith("nl", StringComparison.OrdinalIgnoreCase) ? "terms.html" : "terms-en.html";
        try
        {
            await Launcher.Default.OpenAsync(new Uri($"https://sharedcosts.example/{page}"));
        }
        catch (Exception ex)
        {
            // Launcher failures are logged and reported with the generic error dialog.
            CrashLog.Write(ex);
            await _dialogs.ErrorAsync();
        }
    }

    [RelayCommand]
    private async Task OpenPrivacyPolicyAsync()
    {
        // Same language rule as OpenTermsAsync, here choosing between the privacy pages.
        var page = Localization.CurrentLanguage.StartsWith("nl", StringComparison.OrdinalIgnoreCase) ? "privacy.html" : "privacy-en.html";
        try
        {
            await Launcher.Default.OpenAsync(new Uri($"https://sharedcosts.example/{page}"));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            await _dialogs.ErrorAsync();
        }
    }

    // GDPR self-service data export.
    [RelayCommand]
    private async Task ExportDataAsync()
    {
        // Returns while another busy operation runs, so repeated taps do not start a second
        // export.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // A null byte array means the request failed. The dialog shows the connection text for
            // network failures and the API's last error otherwise.
            var (bytes, name) = await _api.GetFileAsync("account/export-data");
            if (bytes == null)
            {
                await _dialogs.ErrorAsync(_api.LastFailureWasNetwork ? T("error_connection") : _api.LastError);
                return;
            }
            // Uses the server's file name when one is given; otherwise a name containing today's
            // local date in year-month-day form.
            var fileName = string.IsNullOrWhiteSpace(name) ? $"privavio-data-{DateTime.Now:yyyy-MM-dd}.json" : name;
            // Where the platform prefers sharing, the file is written to the cache directory and
            // handed to the share sheet as JSON. No status banner is set on that path.
            if (ReportFiles.PrefersShare)
            {
                var path = Path.Combine(FileSystem.CacheDirectory, fileName);
                await File.WriteAllBytesAsync(path, bytes);
                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = T("data_export"),
                    File = new ShareFile(path, "application/json"),
                });
                return;
            }
            // Otherwise the file goes to a Downloads folder under the user profile, or to
            // Documents when that folder is missing. The full path is shown in the banner, and a
            // file with the same name is overwritten.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var target = Path.Combine(folder, fileName);
            await File.WriteAllBytesAsync(target, bytes);
            SetStatus(T("data_export_done") + " " + target);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            await _dialogs.ErrorAsync(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // GDPR self-service deletion. Type the password to confirm.
    [RelayCommand]
    private async Task DeleteAccountAsync()
    {
        var passwordField = new InputField { Label = T("delete_account_password"), IsPassword = true };
        // Captured when the dialog is built. Without a password no field is shown, and an empty
        // password is sent.
        var needsPassword = HasPassword;
        var deleted = false;
        var page = new DialogPage(
            T("delete_account_title"), T("delete_account_text"), DialogKind.Danger,
            needsPassword ? passwordField : null,
            new[]
            {
                new DialogButton("cancel", T("cancel"), DialogButtonRole.Tertiary),
                new DialogButton("delete", T("delete_account_confirm"), DialogButtonRole.Danger, async () =>
                {
                    passwordField.ErrorText = string.Empty;
                    var password = passwordField.Text ?? string.Empty;
                    if (needsPassword && string.IsNullOrEmpty(password))
                    {
                        passwordField.ErrorText = T("field_required");
                        return false;
                    }
                    // Success is judged by LastError being null afterwards, not by the returned
                    // value.
                    await _api.PostAsync<object, object>("account/delete", new { password });
                    if (_api.LastError == null)
                    {
                        deleted = true;
                        return true;
                    }
                    // Known error codes map to specific texts. Any other failure shows the
                    // connection text for network failures, or else the server's message.
                    passwordField.ErrorText = _api.LastErrorCode switch
                    {
                        "wrong_password" => T("delete_account_wrong_password"),
                        "active_subscription" => T("delete_account_subscription"),
                        _ => _api.LastFailureWasNetwork ? T("error_connection") : (_api.LastError ?? T("error_generic")),
                    };
                    return false;
                }),
            },
            true, true, 480);
        await _dialogs.ShowAsync(page);
        if (!deleted) return;
        _authService.ForgetLastEmail();
        await _authService.LogoutAsync();
        await _dialogs.AlertAsync(T("delete_account"), T("account_deleted"), DialogKind.Info);
        _navigator.ShowLogin();
    }
}
