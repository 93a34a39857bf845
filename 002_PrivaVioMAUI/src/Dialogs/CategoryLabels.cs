using PrivaVio.Core.Localization;
using PrivaVio.Core.Services;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.Dialogs;

/// <summary>Display names of expense categories.</summary>
public static class CategoryLabels
{
    /// <summary>
    /// A built-in category name, in whichever language the group was seeded, shows under its name
    /// in the app language; a custom name is shown as typed.
    /// </summary>
    public static string Localize(ILocalizationService loc, string name)
    {
        foreach (var language in SupportedLocales.Languages)
        {
            var index = DefaultExpenseCategories.ForLanguage(language.Code).ToList().IndexOf(name);
            if (index >= 0) return DefaultExpenseCategories.ForLanguage(loc.CurrentLanguage)[index];
        }
        return name;
    }
}
