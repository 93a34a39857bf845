/*
 * Maps a language code to the six default expense category names for that language, looked up in a
 * fixed per-language table, with the English list for null, blank or unlisted codes. The table is
 * read-only after setup, so calls share nothing else.
 */
namespace PrivaVio.Core.Services;

public static class DefaultExpenseCategories
{
    /// <summary>
    /// Every key is a two-letter code, so a lookup only matches once ForLanguage has cut the input
    /// to two characters. Each list holds six names in the same order.
    /// </summary>
    private static readonly Dictionary<string, string[]> ByLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = ["Food & drinks", "Transport", "Accommodation", "Groceries", "Activities", "Other"],
        ["nl"] = ["Eten & drinken", "Vervoer", "Accommodatie", "Boodschappen", "Activiteiten", "Overig"],
        ["fr"] = ["Nourriture & boissons", "Transport", "Hébergement", "Courses", "Activités", "Autre"],
        ["de"] = ["Essen & Trinken", "Transport", "Unterkunft", "Einkäufe", "Aktivitäten", "Sonstiges"],
        ["es"] = ["Comida y bebida", "Transporte", "Alojamiento", "Compras", "Actividades", "Otros"],
        ["it"] = ["Cibo e bevande", "Trasporto", "Alloggio", "Spesa", "Attività", "Altro"],
        ["pt"] = ["Comida e bebida", "Transporte", "Alojamento", "Compras", "Atividades", "Outro"],
        ["pl"] = ["Jedzenie i napoje", "Transport", "Zakwaterowanie", "Zakupy", "Aktywności", "Inne"],
        ["sv"] = ["Mat & dryck", "Transport", "Boende", "Matinköp", "Aktiviteter", "Övrigt"],
        ["da"] = ["Mad & drikke", "Transport", "Overnatning", "Indkøb", "Aktiviteter", "Andet"],
        ["fi"] = ["Ruoka & juoma", "Liikenne", "Majoitus", "Ostokset", "Aktiviteetit", "Muu"],
        ["cs"] = ["Jídlo a pití", "Doprava", "Ubytování", "Nákupy", "Aktivity", "Ostatní"],
        ["hu"] = ["Étel és ital", "Közlekedés", "Szállás", "Bevásárlás", "Programok", "Egyéb"],
        ["ro"] = ["Mâncare & băuturi", "Transport", "Cazare", "Cumpărături", "Activități", "Altele"],
        ["el"] = ["Φαγητό & ποτά", "Μεταφορά", "Διαμονή", "Ψώνια", "Δραστηριότητες", "Άλλο"],
    };

    /// <summary>The 6 default categories in the user's app language, English as the fallback.</summary>
    public static IReadOnlyList<string> ForLanguage(string? languageCode)
    {
        // Null or whitespace-only input goes straight to "en". Otherwise spaces are trimmed and
        // case lowered, so " DE " becomes "de".
        var code = string.IsNullOrWhiteSpace(languageCode) ? "en" : languageCode.Trim().ToLowerInvariant();
        // Any code longer than two characters keeps only its first two, so "pt_BR" also becomes
        // "pt".
        if (code.Length > 2) code = code[..2];   // "fr-FR" → "fr"
        // A one-letter or unlisted code such as "ja" misses the table and gets the English list.
        return ByLanguage.TryGetValue(code, out var categories) ? categories : ByLanguage["en"];
    }
}
