using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrivaVio.Core.Localization;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Language + currency.
/// </summary>
public partial class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    /// <summary>
    /// Both start from the device's detected locale, so the first launch already shows a matching
    /// language and currency.
    /// </summary>
    private string _language = SupportedLocales.DetectLanguage();
    private string _currency = SupportedLocales.DetectCurrency();
}
