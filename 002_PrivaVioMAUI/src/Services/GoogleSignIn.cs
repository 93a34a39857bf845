using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using PrivaVio.Core.DTOs;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Devices;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// Sign in with Google through the system browser and Auth (PKCE): the app
/// opens the provider URL, Google returns an authorization code, and Auth
/// exchanges it itself — the app never sees the Google client secret.
/// </summary>
public static class GoogleSignIn
{
    public const string CallbackUri = "privavio://auth/google";

    /// <summary>
    /// Loopback timeout for the desktop build.
    /// </summary>
    private static readonly TimeSpan DesktopTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Cached only once the server has answered; a failed lookup stays null so the next call asks
    /// again instead of hiding Google for the rest of the session.
    /// </summary>
    private static bool? _available;

    public static async Task<bool> IsAvailableAsync(IApiService api)
    {
        if (_available is not null) return _available.Value;
        var providers = await api.GetAsync<ProvidersResponse>("auth/providers");
        if (providers is not null) _available = providers.Google;
        return providers?.Google == true;
    }

    public static async Task<GoogleSignInResult> SignInAsync(IApiService api, string language)
    {
        // 48 random bytes give a 64-character verifier, inside the 43 to 128 characters PKCE
        // allows; only the SHA-256 challenge leaves the device before the complete call.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        // Windows uses a loopback listener that the browser redirects to;
        // other platforms return through the callback URI.
        var desktop = DeviceInfo.Current.Platform == DevicePlatform.WinUI;
        TcpListener? listener = null;
        try
        {
            var query = $"challenge={challenge}&language={Uri.EscapeDataString(language)}";
            if (desktop)
            {
                // Port 0 lets the OS pick a free loopback port, which the server then needs in the
                // query to build the redirect.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                query += $"&client=desktop&port={((IPEndPoint)listener.LocalEndpoint).Port}";
            }
            else
            {
                query += "&client=android";
            }

            var start = await api.GetAsync<UrlResponse>($"auth/google/url?{query}");
            // A null status code means no HTTP response arrived at all, so it is reported as a
            // connection error rather than a Google failure.
            if (start is null || string.IsNullOrEmpty(start.Url))
                return new GoogleSignInResult(null, false, api.LastStatusCode is null ? "error_connection" : "google_failed");

            var result = desktop
                ? await WaitForLoopbackAsync(listener!, start.Url)
                : await AuthenticateInBrowserAsync(start.Url);
            // A null result means the user closed the flow or the loopback wait timed out; both
            // count as cancelled, not as failures.
            if (result is null)
                return new GoogleSignInResult(null, true);
            if (result.TryGetValue("error", out var error) && !string.IsNullOrEmpty(error))
                return error == "access_denied"
                    ? new GoogleSignInResult(null, true)
                    : new GoogleSignInResult(null, false, "google_failed");
            if (!result.TryGetValue("code", out var code) || !result.TryGetValue("state", out var state))
                return new GoogleSignInResult(null, false, "google_failed");

            var response = await api.PostAsync<GoogleCompleteRequest, LoginResponse>(
                "auth/google/complete", new(code, state, verifier));
            if (response is not null && !string.IsNullOrEmpty(response.Token))
                return new GoogleSignInResult(response, false);

            // Only these three server codes reach the UI as they are; any other failure collapses
            // into a connection or generic error key.
            var key = api.LastErrorCode switch
            {
                "google_other_account" or "google_email_unverified" or "google_expired" => api.LastErrorCode!,
                _ => api.LastStatusCode is null ? "error_connection" : "google_failed",
            };
            return new GoogleSignInResult(null, false, key);
        }
        catch (OperationCanceledException)
        {
            // The browser flow was cancelled, or the desktop wait ran out.
            return new GoogleSignInResult(null, true);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return new GoogleSignInResult(null, false, "google_failed");
        }
        finally
        {
            // Stopping the listener releases the port on every exit path, including timeouts and
            // exceptions.
            listener?.Stop();
        }
    }

    private static async Task<IDictionary<string, string>?> AuthenticateInBrowserAsync(string url)
    {
        var result = await WebAuthenticator.Default.AuthenticateAsync(new WebAuthenticatorOptions
        {
            Url = new Uri(url),
            CallbackUrl = new Uri(CallbackUri),
            PrefersEphemeralWebBrowserSession = false,
        });
        return result?.Properties;
    }

    /// <summary>
    /// Opens the Auth URL in the default browser and waits for its redirect
    /// on a localhost listener. The query parameters mirror
    /// WebAuthenticatorResult.Properties so the two paths consume the same keys.
    /// </summary>
    private static async Task<IDictionary<string, string>?> WaitForLoopbackAsync(TcpListener listener, string url)
    {
        await Launcher.Default.OpenAsync(new Uri(url));
        using var cts = new CancellationTokenSource(DesktopTimeout);
        // Requests not aimed at /google, such as a browser's favicon fetch, get a 404 and the loop
        // keeps waiting on the same port until the deadline.
        while (!cts.IsCancellationRequested)
        {
            // Cancellation after five minutes surfaces as an OperationCanceledException, which the
            // caller catches as a cancel.
            using var client = await listener.AcceptTcpClientAsync(cts.Token);
            await using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(cts.Token);
            // Only the request line is read, e.g. "GET /google?code=a&state=b HTTP/1.1" gives the
            // target "/google?code=a&state=b".
            var parts = (line ?? string.Empty).Split(' ');
            var target = parts.Length >= 2 ? parts[1] : string.Empty;
            if (!target.StartsWith("/google", StringComparison.Ordinal))
            {
                await RespondAsync(stream, 404, string.Empty);
                continue;
            }
            var values = HttpUtility.ParseQueryString(target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : string.Empty);
            var dict = values.AllKeys.Where(k => k is not null)
                .ToDictionary(k => k!, k => values[k] ?? string.Empty);
            // The page is answered before returning so the browser tab shows success instead of a
            // hung request.
            await RespondAsync(stream, 200, ClosePage());
            BringAppToFront();
            return dict;
        }
        return null;
    }

    private static async Task RespondAsync(NetworkStream stream, int status, string html)
    {
        var body = Encoding.UTF8.GetBytes(html);
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n" +
            $"Content-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    private static string ClosePage() =>
        """<!DOCTYPE html><html><head><meta charset="utf-8"><title>PrivaVio</title></head>""" +
        """<body style="font-family:sans-serif;text-align:center;padding:64px 16px;color:#005B6A">""" +
        """<div style="font-size:56px">&#10003;</div><p style="font-size:20px">PrivaVio</p>""" +
        """<script>setTimeout(function(){window.close()},800)</script>""" +
        """</body></html>""";

    private static void BringAppToFront()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
#if WINDOWS
                (Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.Activate();
#endif
            }
            catch { }
        });
    }

    /// <summary>
    /// Base64url without padding, as PKCE requires: '+' becomes '-', '/' becomes '_' and trailing
    /// '=' is dropped.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record UrlResponse(string Url);

    private sealed record ProvidersResponse(bool Google);
}
