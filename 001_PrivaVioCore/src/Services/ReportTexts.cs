using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PrivaVio.Core.Localization;

namespace PrivaVio.Core.Services;

/// <summary>
/// The translated strings of the reports, loaded from embedded JSON resources per language,
/// with English as the fallback.
/// </summary>
public sealed class ReportTexts
{
    private const string Fallback = "en";
    private const string ResourcePrefix = "PrivaVio.Report.";

    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Cache = new();

    /// <summary>
    /// The languages the reports are written in — discovered from the embedded resources, so adding
    /// a locale file makes it appear without one more list to keep in step with it.
    /// </summary>
    public static IReadOnlyList<string> Languages { get; } =
        typeof(ReportTexts).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                        && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n[ResourcePrefix.Length..^".json".Length])
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

    private readonly IReadOnlyDictionary<string, string> _strings;
    private readonly IReadOnlyDictionary<string, string> _english;

    private ReportTexts(string language, IReadOnlyDictionary<string, string> strings,
        IReadOnlyDictionary<string, string> english)
    {
        Language = language;
        _strings = strings;
        _english = english;
    }

    public string Language { get; }

    /// <summary>English is the last stop for every lookup; an unknown key returns the key itself.</summary>
    public string this[string key] => _strings.TryGetValue(key, out var s) ? s
        : _english.TryGetValue(key, out var e) ? e : key;

    public string Format(string key, params object[] args) => string.Format(Culture, this[key], args);

    /// <summary>The culture a value in this language is formatted with; the invariant culture when
    /// the language has none.</summary>
    public CultureInfo Culture
    {
        get
        {
            try { return CultureInfo.GetCultureInfo(Language); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }
    }

    public static string Normalize(string? language)
    {
        // "nl-BE", "pt_BR " and "NL" reduce to "nl", "pt" and "nl". A null input becomes English.
        var code = (language ?? Fallback).Split('-', '_')[0].Trim().ToLowerInvariant();
        // A language without a resource file becomes English, so Language always names a loadable
        // file or "en".
        return Load(code) == null ? Fallback : code;
    }

    public static ReportTexts For(string? language)
    {
        // An empty dictionary is the last fallback when even the English resource is absent;
        // lookups then return the key.
        var english = Load(Fallback) ?? new Dictionary<string, string>();
        var code = Normalize(language);
        return new ReportTexts(code, Load(code) ?? english, english);
    }

    /// <summary>The raw dictionary of one language.</summary>
    public static IReadOnlyDictionary<string, string>? Raw(string code) => Load(code);

    /// <summary>
    /// Misses are cached as null too, so an unknown code reads the assembly only once.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? Load(string code) => Cache.GetOrAdd(code, static c =>
    {
        // Only 2–3 lowercase ASCII letters can reach the resource name. Anything else, including
        // "", is null without a lookup.
        if (c.Length is < 2 or > 3 || !c.All(char.IsAsciiLetterLower)) return null;
        using var stream = typeof(ReportTexts).Assembly.GetManifestResourceStream(ResourcePrefix + c + ".json");
        return stream == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    });

    /// <summary>Thousands separated, decimal mark of the locale, the currency symbol we trade in.</summary>
    public string Money(decimal amount, string currency)
    {
        // Falls back to the bare currency code when no symbol is known.
        var symbol = SupportedLocales.GetCurrencySymbol(currency) ?? currency;
        // The sign goes before the symbol: -12.5 EUR is written as "-€ 12.50" in English, not "€
        // -12.50".
        var sign = amount < 0 ? "-" : string.Empty;
        // The non-breaking space keeps the symbol and the number on one line.
        return sign + symbol + "\u00A0" + Math.Abs(amount).ToString("N2", Culture);
    }

    public string Date(DateTime date) => date.ToString("d MMM yyyy", Culture);
    public string ShortDate(DateTime date) => date.ToString("d MMM", Culture);

    /// <summary>Month and year in this language, with the first letter capitalised.</summary>
    public string Month(DateTime month)
    {
        var s = month.ToString("MMMM yyyy", Culture);
        // Capitalises with the report's culture, since some languages write month names in
        // lowercase. An empty string is returned as is.
        return s.Length == 0 ? s : char.ToUpper(s[0], Culture) + s[1..];
    }

    public string Period(DateTime? from, DateTime? to) => (from, to) switch
    {
        (null, null) => this["period_all"],
        (var f, null) => Format("period_from", Date(f!.Value)),
        (null, var t) => Format("period_until", Date(t!.Value)),
        (var f, var t) => Format("period_range", Date(f!.Value), Date(t!.Value)),
    };
}
