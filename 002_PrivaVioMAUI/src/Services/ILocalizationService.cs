/*
 * Declares what views and view models use for texts, money, dates and the chosen language and
 * currency; it extends INotifyPropertyChanged so bindings can listen for its changes.
 */
using System.ComponentModel;
using System.Globalization;
using PrivaVio.Core.Localization;

namespace PrivaVio.MAUI.Services;

/// <summary>The app's language, currency, texts and formatting (<see cref="LocalizationService"/>).</summary>
public interface ILocalizationService : INotifyPropertyChanged
{
    string CurrentLanguage { get; }
    string CurrentCurrency { get; }
    IReadOnlyList<LanguageOption> Languages { get; }
    IReadOnlyList<CurrencyOption> Currencies { get; }
    CultureInfo Culture { get; }
    string this[string key] { get; }
    string T(string key);
    string Plural(string key, int count);
    /// <summary>
    /// AddExpenseViewModel passes the form's currency explicitly, so previews show in the currency
    /// typed in.
    /// </summary>
    string FormatMoney(decimal amount, string? currency = null);
    string CurrencySymbol(string? currency = null);
    string FormatDate(DateTime date);
    Task SetLanguageAsync(string languageCode);
    Task SetCurrencyAsync(string currencyCode);
    Task InitializeFromPreferencesAsync(string? language, string? currency);
}
