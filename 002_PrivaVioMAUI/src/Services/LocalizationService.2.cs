using System.ComponentModel;
using PrivaVio.Core.Localization;

namespace PrivaVio.MAUI.Services;

public partial class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    /// <summary>
    /// Both values start from SupportedLocales detection when the service is constructed.
    /// </summary>
    private string _language = SupportedLocales.DetectLanguage();
    private string _currency = SupportedLocales.DetectCurrency();
}
