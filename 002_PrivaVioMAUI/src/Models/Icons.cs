using PrivaVio.Core.Localization;
using PrivaVio.Core.Services;

namespace PrivaVio.MAUI.Models;

/// <summary>Glyphs of the icon font (Lucide) for expense categories.</summary>
public static class Icons
{
    /// <summary>In the order of DefaultExpenseCategories: food, transport, accommodation, groceries, activities, other.</summary>
    private static readonly string[] ByDefaultCategory = ["\uE2F6", "\uE1D5", "\uE2C1", "\uE15C", "\uE20F", "\uE17F"];

    /// <summary>A built-in category, named in any app language, gets its own glyph; a custom or missing one gets the tag of "other".</summary>
    public static string ForCategory(string? category)
    {
        foreach (var language in SupportedLocales.Languages)
        {
            var index = DefaultExpenseCategories.ForLanguage(language.Code).ToList().IndexOf(category ?? string.Empty);
            if (index >= 0) return ByDefaultCategory[index];
        }
        return ByDefaultCategory[^1];
    }
}
