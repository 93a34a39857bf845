using PrivaVio.Core.Localization;
using Microsoft.Maui.Storage;
using System.ComponentModel;
using System.Globalization;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// In-app language/currency selection plus string and number formatting.
/// Kept dependency-free (no resx); <see cref="T"/> falls back to English, then to the key.
/// </summary>
public partial class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    private static readonly Dictionary<string, Dictionary<string, string>> CompleteStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> Strings;
    private static readonly Dictionary<string, Dictionary<string, string>> FeatureStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> FeedbackStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> FormStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> GoogleStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> PendingStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> PlanStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> PocketStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> PrivacyStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> ReceiptStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> RecurringStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> SharingStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> StoreStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> UiStrings;
    private static readonly Dictionary<string, Dictionary<string, string>> WeightStrings;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentLanguage => _language;
    public string CurrentCurrency => _currency;

    public IReadOnlyList<LanguageOption> Languages => PrivaVio.Core.Localization.SupportedLocales.Languages;
    public IReadOnlyList<CurrencyOption> Currencies => PrivaVio.Core.Localization.SupportedLocales.Currencies;

    public string this[string key] => T(key);

    public string T(string key)
    {
        if (Strings.TryGetValue(_language, out var map) && map.TryGetValue(key, out var value))
            return value;

        // The table must have an "en" entry, or this indexer throws KeyNotFoundException. A key
        // missing everywhere is returned unchanged.
        return Strings["en"].TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>
    /// Formats a localized string containing the <c>{0}</c> count placeholder with the
    /// grammatical category required by the current language (Polish, Czech and Romanian
    /// few, French singular — see <see cref="PluralForm"/>). The resolved form looks up
    /// an optional plural key suffixed with the category (<c>msg_protects_few</c>);
    /// when a language has no such variant the base key is reused.
    /// </summary>
    public string Plural(string key, int count)
    {
        // A suffixed variant is looked up only in the current language. Otherwise the base key
        // goes through T, which falls back to English and then to the key.
        string template = PluralForm(_language, count) is { } suffix
                          && Strings.TryGetValue(_language, out var map) && map.TryGetValue(key + "_" + suffix, out var plural)
                ? plural : T(key);

        // The count is formatted with Culture. Braces in the template other than placeholders
        // throw FormatException.
        return string.Format(Culture, template, count);
    }

    /// <summary>
    /// Grammatical category suffix of a count, or null where the base key applies.
    /// Uses the absolute value of the count.
    /// </summary>
    internal static string? PluralForm(string language, int count)
    {
        // Math.Abs throws OverflowException for int.MinValue.
        int n = Math.Abs(count);
        // For 112, last is 2 and lastTwo is 12. Polish needs both values to exclude 12–14 from
        // "few".
        int last = n % 10, lastTwo = n % 100;

        return language switch
        {
            "pl" => n == 1 ? "one" : last is >= 2 and <= 4 && lastTwo is < 12 or > 14 ? "few" : null,
            "cs" => n == 1 ? "one" : n is >= 2 and <= 4 ? "few" : null,
            "ro" => n == 1 ? "one" : n == 0 || lastTwo is >= 2 and <= 19 ? "few" : null,
            "fr" => n > 1 ? null : "one",
            _ => n == 1 ? "one" : null
        };
    }

    /// <summary>
    /// The culture used for every formatted number, amount and date, tracking the
    /// in-app language selection without touching the system locale. Falls back to the
    /// invariant culture when the language is not a known culture.
    /// </summary>
    public CultureInfo Culture
    {
        get
        {
            try { return CultureInfo.GetCultureInfo(_language); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }
    }

    /// <summary>Formats a monetary amount in the currently selected currency.</summary>
    public string FormatMoney(decimal amount, string? currency = null)
    {
        string symbol = CurrencySymbol(currency);
        // The sign goes before the symbol, and the absolute value is formatted so N2 never adds a
        // culture minus. With "en" and symbol "€", -1234.5 gives "-€ 1,234.50".
        string sign = amount < 0 ? "-" : string.Empty;
        // The non-breaking space keeps the symbol on the same line as the number.
        return $"{sign}{symbol}\u00A0{Math.Abs(amount).ToString("N2", Culture)}";
    }

    public string CurrencySymbol(string? currency = null)
    {
        // Trimming and uppercasing let " eur" match "EUR". Null or blank input uses the current
        // currency.
        string code = string.IsNullOrWhiteSpace(currency)
                  ? _currency
                  : currency.Trim().ToUpperInvariant();

        // Codes with no known symbol are shown as the code itself.
        return PrivaVio.Core.Localization.SupportedLocales.GetCurrencySymbol(code) ?? code;
    }

    /// <summary>Formats a date for headers and filters.</summary>
    public string FormatDate(DateTime date) => date.ToString(
        date.Year == DateTime.Now.Year ? "d MMM" : "d MMM yyyy", Culture);

    /// <summary>
    /// Switches the language, persists it, applies it as the UI culture, and notifies
    /// the UI so bound labels refresh.
    /// </summary>
    public async Task SetLanguageAsync(string languageCode)
    {
        // The new language is stored before the culture changes and before the event fires, so
        // handlers read the new value.
        _language = SupportedLocales.NormalizeLanguage(languageCode);
        Preferences.Default.Set("preferred_language", _language);

        try { CultureInfo.CurrentUICulture = new CultureInfo(_language); }
        catch (CultureNotFoundException) { CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en"); }

        // A null property name signals that every property changed, including indexer bindings.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

        await Task.CompletedTask;
    }

    public async Task SetCurrencyAsync(string currencyCode)
    {
        _currency = SupportedLocales.NormalizeCurrency(currencyCode);
        Preferences.Default.Set("preferred_currency", _currency);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCurrency)));
        await Task.CompletedTask;
    }

    /// <summary>Loads persisted choices, falling back to the system locale on first launch.</summary>
    public async Task InitializeFromPreferencesAsync(string? language, string? currency)
    {
        // Explicit arguments take precedence over stored preferences. Detection is evaluated even
        // when a stored value exists.
        string lang = language ?? Preferences.Default.Get("preferred_language", SupportedLocales.DetectLanguage(null));
        string cur = currency ?? Preferences.Default.Get("preferred_currency", SupportedLocales.DetectCurrency(null));
        await SetLanguageAsync(lang);
        await SetCurrencyAsync(cur);
    }
}
