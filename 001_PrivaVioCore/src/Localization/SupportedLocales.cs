using System.Globalization;
using PrivaVio.Core.Services;

namespace PrivaVio.Core.Localization;

/// <summary>A language the app is offered in, named in that language.</summary>
public sealed record LanguageOption(string Code, string NativeName);

/// <summary>A currency an expense can be recorded in.</summary>
public sealed record CurrencyOption(string Code, string Name, string Symbol);

/// <summary>
/// The languages and currencies the app offers, and how a device's culture maps onto them.
/// English and EUR are the fallbacks.
/// </summary>
public static class SupportedLocales
{
    public const string DefaultLanguage = "en";
    public const string DefaultCurrency = "EUR";

    public static readonly IReadOnlyList<LanguageOption> Languages =
    [
        new("cs", "Čeština"), new("da", "Dansk"), new("de", "Deutsch"), new("en", "English"),
        new("es", "Español"), new("fi", "Suomi"), new("fr", "Français"), new("hu", "Magyar"),
        new("it", "Italiano"), new("ja", "日本語"), new("ko", "한국어"), new("nb", "Norsk bokmål"),
        new("nl", "Nederlands"), new("pl", "Polski"), new("pt-BR", "Português (Brasil)"),
        new("pt-PT", "Português (Portugal)"), new("ro", "Română"), new("ru", "Русский"),
        new("sk", "Slovenčina"), new("sv", "Svenska"), new("uk", "Українська"),
        new("zh-CN", "简体中文"), new("zh-TW", "繁體中文"),
    ];

    private static readonly Dictionary<string, (string Name, string Symbol)> CurrencyInfo = new()
    {
        ["EUR"] = ("Euro", "€"), ["AUD"] = ("Australian dollar", "A$"), ["BGN"] = ("Bulgarian lev", "лв"),
        ["BRL"] = ("Brazilian real", "R$"), ["CAD"] = ("Canadian dollar", "C$"), ["CHF"] = ("Swiss franc", "CHF"),
        ["CNY"] = ("Chinese yuan", "¥"), ["CZK"] = ("Czech koruna", "Kč"), ["DKK"] = ("Danish krone", "kr"),
        ["GBP"] = ("British pound", "£"), ["HKD"] = ("Hong Kong dollar", "HK$"), ["HUF"] = ("Hungarian forint", "Ft"),
        ["IDR"] = ("Indonesian rupiah", "Rp"), ["ILS"] = ("Israeli shekel", "₪"), ["INR"] = ("Indian rupee", "₹"),
        ["ISK"] = ("Icelandic króna", "kr"), ["JPY"] = ("Japanese yen", "¥"), ["KRW"] = ("South Korean won", "₩"),
        ["MXN"] = ("Mexican peso", "MX$"), ["MYR"] = ("Malaysian ringgit", "RM"), ["NOK"] = ("Norwegian krone", "kr"),
        ["NZD"] = ("New Zealand dollar", "NZ$"), ["PHP"] = ("Philippine peso", "₱"), ["PLN"] = ("Polish złoty", "zł"),
        ["RON"] = ("Romanian leu", "lei"), ["SEK"] = ("Swedish krona", "kr"), ["SGD"] = ("Singapore dollar", "S$"),
        ["THB"] = ("Thai baht", "฿"), ["TRY"] = ("Turkish lira", "₺"), ["USD"] = ("US dollar", "$"),
        ["ZAR"] = ("South African rand", "R"),
    };

    /// <summary>The currencies <see cref="ExchangeRates"/> accepts for expenses, in its order.</summary>
    public static readonly IReadOnlyList<CurrencyOption> Currencies =
        [.. ExchangeRates.ExpenseCurrencies.Select(c => new CurrencyOption(c, CurrencyInfo[c].Name, CurrencyInfo[c].Symbol))];

    /// <summary>The symbol of a known currency, or null (callers then show the code).</summary>
    public static string? GetCurrencySymbol(string code) =>
        code is not null && CurrencyInfo.TryGetValue(code.Trim().ToUpperInvariant(), out var info) ? info.Symbol : null;

    /// <summary>
    /// The offered language closest to a culture name: the exact code, else the first with the
    /// same base language (Norwegian counts as bokmål), else English.
    /// </summary>
    public static string NormalizeLanguage(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return DefaultLanguage;
        var name = code.Trim().Replace('_', '-');
        var exact = Languages.FirstOrDefault(l => string.Equals(l.Code, name, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact.Code;
        var baseName = name.Split('-')[0].ToLowerInvariant();
        if (baseName is "no" or "nn") baseName = "nb";
        if (baseName == "zh" && name.Contains("Hant", StringComparison.OrdinalIgnoreCase)) return "zh-TW";
        return Languages.FirstOrDefault(l => l.Code.Split('-')[0] == baseName)?.Code ?? DefaultLanguage;
    }

    /// <summary>An offered currency code, upper case, or EUR for anything else.</summary>
    public static string NormalizeCurrency(string? code)
    {
        var upper = code?.Trim().ToUpperInvariant();
        return upper is not null && CurrencyInfo.ContainsKey(upper) ? upper : DefaultCurrency;
    }

    /// <summary>The language for a culture name, by default the device's UI culture.</summary>
    public static string DetectLanguage(string? cultureName = null) =>
        NormalizeLanguage(cultureName ?? CultureInfo.CurrentUICulture.Name);

    /// <summary>The currency of a culture's region, by default the device's culture.</summary>
    public static string DetectCurrency(string? cultureName = null)
    {
        try
        {
            var culture = cultureName is null ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(cultureName);
            return NormalizeCurrency(new RegionInfo(culture.Name).ISOCurrencySymbol);
        }
        catch (ArgumentException)
        {
            return DefaultCurrency;
        }
    }
}
