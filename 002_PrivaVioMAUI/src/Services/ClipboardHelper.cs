using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.ApplicationModel;
using System.Diagnostics;
#if WINDOWS
using Windows.ApplicationModel.DataTransfer;
#endif

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Clipboard writes are unreliable (the OS clipboard can be briefly held by another
/// process), so the copy runs on the UI thread, is flushed so the content outlives
/// the call, and is retried.
/// </summary>
public static class ClipboardHelper
{
    /// <summary>Copies text with retries and a WinRT flush; false if the clipboard stays unavailable.</summary>
    public static async Task<bool> TryCopyAsync(string text)
    {
        // An empty string is rejected without touching the clipboard.
        if (string.IsNullOrEmpty(text)) return false;

        // Four attempts 120 ms apart, which is roughly half a second before giving up. The delay
        // also runs after the last failure.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                bool ok = await MainThread.InvokeOnMainThreadAsync(() => CopyCore(text));
                if (ok) return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Clipboard copy failed (attempt {attempt + 1}): {ex.Message}");
            }
            await Task.Delay(120);
        }
        return false;
    }

#if WINDOWS
    private static Task<bool> CopyCore(string text)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage
        {
            RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
        };
        package.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // Flush keeps the content on the clipboard after the app exits or the package is released.
        Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
        return Task.FromResult(true);
    }
#else
    private static async Task<bool> CopyCore(string text)
    {
        await Clipboard.Default.SetTextAsync(text);
        return true;
    }
#endif
}
