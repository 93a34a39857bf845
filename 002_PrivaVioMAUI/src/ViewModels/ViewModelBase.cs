/*
 * Base for view models: exposes the localization service to subclasses and views, and keeps busy
 * and width state whose inverse properties are notified with them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivaVio.MAUI.Services;

namespace PrivaVio.MAUI.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    protected ILocalizationService Localization { get; }

    protected ViewModelBase(ILocalizationService localization)
    {
        Localization = localization;
    }

    protected string T(string key) => Localization.T(key);

    public ILocalizationService L => Localization;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool isBusy;

    /// <summary>
    /// Defaults to wide; IsNarrow is false until IsWide is set false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNarrow))]
    private bool isWide = true;

    public bool IsNotBusy => !IsBusy;
    public bool IsNarrow => !IsWide;
}
