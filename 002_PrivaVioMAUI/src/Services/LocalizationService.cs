/*
 * Keeps the app's chosen language and currency, looks up display strings and plural templates, and
 * formats money and dates with the selected culture. Every lookup reads CompleteStrings, which
 * merges all the static string layers into one dictionary per language on first access. The
 * language and currency setters normalise the value, store it in Preferences and raise
 * PropertyChanged. InitializeFromPreferencesAsync runs stored or supplied values back through
 * those same setters.
 */
using System.ComponentModel;
using System.Globalization;
using PrivaVio.Core.Localization;
using Microsoft.Maui.Storage;

namespace PrivaVio.MAUI.Services;

/// <summary>App-controllable language + currency, backed by <see cref="Preferences"/>. Formats money/dates per the
/// selected locale. Undelivered strings fall back to the English dictionary. The dictionaries are sliced into parts
/// of this partial class.</summary>
public partial class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    /// <summary>Store age-rating labels kept separate from the field-labelled dictionaries.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> AppStoreStrings = new()
    {
        ["cs"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["da"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["de"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["en"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["es"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["fi"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["fr"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["hu"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["it"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["ja"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["ko"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["nb"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["nl"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["pl"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["pt-BR"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["pt-PT"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["ro"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["ru"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["sk"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["sv"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["uk"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["zh-CN"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
        ["zh-TW"] = new() { ["Store.Age4Plus"] = "4+", ["Store.Age12Plus"] = "12+" },
    };
    // Merged on first use: the layers stand in another part of this class, whose initialisers may run later.
    private static Dictionary<string, Dictionary<string, string>> CompleteStrings => field ??= MergeLayers([.. new Dictionary<string, Dictionary<string, string>>[] { Strings, FeatureStrings, FeedbackStrings, FormStrings, GoogleStrings, PendingStrings, PlanStrings, PocketStrings, PrivacyStrings, ReceiptStrings, RecurringStrings, SharingStrings, StoreStrings, UiStrings, WeightStrings, AppStoreStrings }]);

    /// <summary>
    /// Detected values apply until InitializeFromPreferencesAsync or a setter replaces them, so
    /// early lookups use the detected language.
    /// </summary>
    private string _language = SupportedLocales.DetectLanguage();
    private string _currency = SupportedLocales.DetectCurrency();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentLanguage => _language;

    public string CurrentCurrency => _currency;

    public IReadOnlyList<LanguageOption> Languages => SupportedLocales.Languages;

    public IReadOnlyList<CurrencyOption> Currencies => SupportedLocales.Currencies;

    /// <summary>
    /// Same as T, with the same fallback chain.
    /// </summary>
    public string this[string key] => T(key);

    public string T(string key)
    {
        // Lookup order is the current language, then English, then the key itself. AppStoreStrings
        // always has an "en" entry, so CompleteStrings["en"] cannot miss.
        if (CompleteStrings.TryGetValue(_language, out var dictionary) && dictionary.TryGetValue(key, out var value))
            return value;
        return CompleteStrings["en"].TryGetValue(key, out var english) ? english : key;
    }

    public string Plural(string key, int count)
    {
        // A null form means the plain key is used. For example, "pl" with count 22 gives "few", so
        // key_few is tried. If that entry is missing, T(key) is used rather than an English plural
        // variant.
        var form = PluralForm(_language, count);
        var template = form != null
            && CompleteStrings.TryGetValue(_language, out var dictionary)
            && dictionary.TryGetValue(key + "_" + form, out var pluralValue)
                ? pluralValue
                : T(key);
        // The count fills {0} in the template using the current culture. A template that
        // references {1} or higher throws FormatException.
        return string.Format(Culture, template, count);
    }

    internal static string? PluralForm(string language, int count)
    {
        // Math.Abs throws OverflowException for int.MinValue.
        var n = Math.Abs(count);
        var lastDigit = n % 10;
        var lastTwo = n % 100;
        // Traced examples: "fr" treats 0 and 1 as "one". "pl" 12 has last digit 2 but falls in
        // 12–14, so it returns null. "cs" returns "few" only for exactly 2 to 4. "ro" 105 gives
        // "few" from its last two digits, while 120 gives null.
        return language switch
        {
            "fr" => n <= 1 ? "one" : null,
            "pl" => n == 1 ? "one"
                : lastDigit >= 2 && lastDigit <= 4 && !(lastTwo >= 12 && lastTwo <= 14) ? "few"
                : null,
            "cs" => n == 1 ? "one" : n >= 2 && n <= 4 ? "few" : null,
            "ro" => n == 1 ? "one" : n == 0 || (lastTwo >= 2 && lastTwo <= 19) ? "few" : null,
            _ => n == 1 ? "one" : null,
        };
    }

    public CultureInfo Culture
    {
        get
        {
            try
            {
                // A name the runtime does not know falls back to the invariant culture here.
                // SetLanguageAsync falls back to "en" instead, so the two can differ.
                return CultureInfo.GetCultureInfo(_language);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }
    }

    public string FormatMoney(decimal amount, string? currency = null)
    {
        var symbol = CurrencySymbol(currency);
        var sign = amount < 0m ? "-" : string.Empty;
        // The sign goes before the symbol, and the culture's own negative pattern is never used.
        // For example, -1234.5 in "de" becomes "-", the symbol, a non-breaking space, then
        // "1.234,50".
        return sign + symbol + "\u00A0" + Math.Abs(amount).ToString("N2", Culture);
    }

    public string CurrencySymbol(string? currency = null)
    {
        // A null or blank argument uses the current currency. Otherwise " eur" becomes "EUR". If
        // no symbol is known, the code itself is shown.
        var code = string.IsNullOrWhiteSpace(currency) ? _currency : currency.Trim().ToUpperInvariant();
        return SupportedLocales.GetCurrencySymbol(code) ?? code;
    }

    /// <summary>
    /// Dates in the current local year drop the year. Older or future dates show it.
    /// </summary>
    public string FormatDate(DateTime date) =>
        date.ToString(date.Year == DateTime.Now.Year ? "d MMM" : "d MMM yyyy", Culture);

    public async Task SetLanguageAsync(string languageCode)
    {
        // The normalised code is both persisted and used, so CurrentLanguage may differ from the
        // argument.
        _language = SupportedLocales.NormalizeLanguage(languageCode);
        Preferences.Default.Set("preferred_language", _language);
        try
        {
            // new CultureInfo throws CultureNotFoundException for names the runtime cannot build.
            CultureInfo.CurrentUICulture = new CultureInfo(_language);
        }
        catch (CultureNotFoundException)
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en");
        }
        // A null property name tells listeners that all properties changed, so indexer-based
        // bindings re-read their text too.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        // No real asynchrony here; the task completes synchronously.
        await Task.CompletedTask;
    }

    public async Task SetCurrencyAsync(string currencyCode)
    {
        _currency = SupportedLocales.NormalizeCurrency(currencyCode);
        Preferences.Default.Set("preferred_currency", _currency);
        // Only CurrentCurrency is announced, even though the FormatMoney and CurrencySymbol output
        // also changes.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCurrency)));
        await Task.CompletedTask;
    }

    public async Task InitializeFromPreferencesAsync(string? language, string? currency)
    {
        // An explicit argument wins over the stored preference, which wins over detection.
        var lang = language ?? Preferences.Default.Get("preferred_language", SupportedLocales.DetectLanguage(null));
        var cur = currency ?? Preferences.Default.Get("preferred_currency", SupportedLocales.DetectCurrency(null));
        // Language is applied before currency. Each setter writes back to Preferences and raises
        // its own event, so initialising fires PropertyChanged twice.
        await SetLanguageAsync(lang);
        await SetCurrencyAsync(cur);
    }

    /// <summary>One dictionary per language from the layers; later layers add their keys.</summary>
    private static Dictionary<string, Dictionary<string, string>> MergeLayers(IEnumerable<Dictionary<string, Dictionary<string, string>>> layers)
    {
        // Layers are applied in array order. A key repeated in a later layer overwrites the
        // earlier text, so AppStoreStrings, which comes last, wins any clash.
        var merged = new Dictionary<string, Dictionary<string, string>>();
        foreach (var (language, texts) in layers.SelectMany(layer => layer))
        {
            // Each language gets its own new dictionary, so the source layers are never modified.
            // Any language found in any layer gets an entry.
            if (!merged.TryGetValue(language, out var target)) merged[language] = target = new();
            foreach (var (key, text) in texts) target[key] = text;
        }
        return merged;
    }
}
