using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Shared avatar loading: resolves the URL and applies the image on the main thread.
/// </summary>
public static class MemberPhotos
{
    public static void Load(IAuthService auth, string? avatarUrl, Action<ImageSource> apply)
    {
        var url = auth.ResolveAvatarUrl(avatarUrl);
        // Nothing is loaded for a missing or blank URL, so apply is never called and the caller
        // keeps its placeholder.
        if (string.IsNullOrWhiteSpace(url)) return;
        // Download runs off the UI thread; only the apply step is marshalled back, since image
        // sources must be set on the main thread.
        _ = Task.Run(async () =>
        {
            var source = await RemoteImages.LoadAsync(url);
            if (source is not null)
                MainThread.BeginInvokeOnMainThread(() => apply(source));
        });
    }
}
