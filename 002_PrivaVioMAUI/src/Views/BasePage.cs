using PrivaVio.MAUI.Controls;
using PrivaVio.MAUI.Services;
using PrivaVio.MAUI.ViewModels;

namespace PrivaVio.MAUI.Views;

/// <summary>
/// Base of the app's pages: tells a page whether shared data changed since its last load, and
/// when its width crosses the shell's wide breakpoint.
/// </summary>
public abstract class BasePage : ContentPage
{
    private int _seenVersion = -1;
    private bool? _isWide;

    protected BasePage() => SizeChanged += (_, _) => ApplyWide();

    /// <summary>
    /// True on the first call and whenever DataChangeTracker moved on since the last call; the
    /// version seen is recorded either way.
    /// </summary>
    protected bool ShouldReload()
    {
        int version = DataChangeTracker.Version;
        if (version == _seenVersion) return false;
        _seenVersion = version;
        return true;
    }

    /// <summary>Runs on the first measured width and on every crossing of the breakpoint.</summary>
    protected virtual void OnWideChanged(bool isWide) { }

    private void ApplyWide()
    {
        // Same rule as the shell: phones stay compact, other devices go wide from the breakpoint.
        if (Width <= 0) return;
        bool wide = DeviceInfo.Idiom != DeviceIdiom.Phone && Width >= AppLayout.WideBreakpoint;
        if (wide == _isWide) return;
        _isWide = wide;
        if (BindingContext is ViewModelBase vm) vm.IsWide = wide;
        OnWideChanged(wide);
    }
}
