using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace PrivaVio.Core.Services;

/// <summary>
/// User-facing email texts keyed by language, loaded from Email/{lang}.json.
/// To add a language: add one JSON file (list every key of en.json) — nothing
/// else to wire up. A missing key falls back to English, a missing language to
/// English, so a new language can ship incomplete and grow later.
/// </summary>
public sealed class EmailTexts
{
    /// <summary>
    /// The language used for every missing file or key.
    /// </summary>
    private const string Fallback = "en";

    /// <summary>
    /// Caches failed lookups too, as null, so an unknown code never hits the manifest again; the
    /// dictionary is concurrent because email builders may run in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>?> Cache = new();

    /// <summary>
    /// Texts of the requested language, or English ones when that language has no file.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _strings;
    /// <summary>
    /// Backs any key the chosen language lacks.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _english;

    /// <summary>
    /// Prefix of the embedded JSON resources that hold the texts.
    /// </summary>
    private const string ResourcePrefix = "PrivaVio.Email.";

    /// <summary>Every language that has a file — for the coverage test.</summary>
    public static IReadOnlyList<string> Languages { get; } =
        typeof(EmailTexts).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n[ResourcePrefix.Length..^".json".Length])
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToList();

    private EmailTexts(IReadOnlyDictionary<string, string> strings, IReadOnlyDictionary<string, string> english)
    {
        _strings = strings;
        _english = english;
    }

    /// <summary>
    /// The text for a key: this language's, else English, else the key itself.
    /// </summary>
    public string this[string key] =>
        _strings.TryGetValue(key, out var value) ? value
        : _english.TryGetValue(key, out var fallback) ? fallback
        : key;

    /// <summary>"nl-BE", "fr_BE" or anything unknown → the code of an available file, else English.</summary>
    public static string Normalize(string? language)
    {
        // Only the part before the first "-" or "_" counts, so "fr_BE" and "fr-FR" both become
        // "fr", and null is treated as English.
        var code = (language ?? Fallback).Split('-', '_')[0].Trim().ToLowerInvariant();
        // A code without a file maps to "en", so callers always get a language that can be loaded.
        return Load(code) is not null ? code : Fallback;
    }

    /// <summary>The messages for a language, with English backing in any missing key.</summary>
    public static EmailTexts For(string? language)
    {
        // If even the English file is missing, an empty map is used and every lookup returns the
        // key itself.
        var english = Load(Fallback) ?? new Dictionary<string, string>();
        // An unknown language reuses the English map, so both lookups give the same result.
        var localized = Load(Normalize(language)) ?? english;
        return new EmailTexts(localized, english);
    }

    /// <summary>
    /// The result is cached under the code exactly as passed, so each distinct input makes one
    /// entry.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? Load(string code) => Cache.GetOrAdd(code, c =>
    {
        // Only plain ISO language codes — never let an arbitrary string select a
        // resource. c may come from user input.
        if (c.Length is < 2 or > 3 || !c.All(char.IsAsciiLetterLower))
        {
            // Rejects anything outside two or three lowercase ASCII letters before it can be used
            // to build a resource name.
            return null;
        }
        // Disposes the stream once the JSON has been read.
        using var stream = typeof(EmailTexts).Assembly.GetManifestResourceStream($"{ResourcePrefix}{c}.json");
        // A code that passes the check but has no embedded file gives null, the same as an invalid
        // one.
        return stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    });

    /// <summary>Raw dictionary for a language — for the coverage test.</summary>
    public static IReadOnlyDictionary<string, string>? Raw(string code) => Load(code);
}
