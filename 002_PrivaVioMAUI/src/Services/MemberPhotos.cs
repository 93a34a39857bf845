/*
 * Resolves an avatar URL through the auth service, downloads it on a background task, and applies
 * a non-null image on the main thread; blank URLs do nothing.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace PrivaVio.MAUI.Services;

public static class MemberPhotos
{
    public static void Load(IAuthService auth, string? avatarUrl, Action<ImageSource> apply)
    {
        var url = auth.ResolveAvatarUrl(avatarUrl);
        if (string.IsNullOrWhiteSpace(url)) return;
        _ = Task.Run(async () =>
        {
            var image = await RemoteImages.LoadAsync(url);
            if (image is not null) MainThread.BeginInvokeOnMainThread(() => apply(image));
        });
    }
}
