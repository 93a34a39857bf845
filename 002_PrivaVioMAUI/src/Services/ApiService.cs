using System.Net.Http.Json;
using System.Text.Json;
using PrivaVio.Core.DTOs;

namespace PrivaVio.MAUI.Services
{
    public interface IApiService
    {
        string? LastError { get; }
        int? LastStatusCode { get; }
        string? LastErrorCode { get; }
        bool LastFailureWasNetwork { get; }
        string ApiRoot { get; }
        void SetAuthToken(string token);
        void ClearAuthToken();
        Task<T?> GetAsync<T>(string endpoint);
        Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest data);
        Task<TResponse?> PutAsync<TRequest, TResponse>(string endpoint, TRequest data);
        Task<TResponse?> PostMultipartAsync<TResponse>(string endpoint, string filePath, string formFieldName = "file");
        Task<TResponse?> PutBytesAsync<TResponse>(string endpoint, byte[] data, string contentType);
        Task<(byte[]? Bytes, string? FileName)> GetFileAsync(string endpoint);
        Task<bool> DeleteAsync(string endpoint);
        Task<(InviteMemberResponse? Response, string? Error)> InviteMemberAsync(Guid groupId, InviteMemberRequest request);
        Task<(bool Ok, AllowanceDto? Saved, LimitRefusal? Limits)> SaveAllowanceAsync(Guid groupId, CreateAllowanceRequest request, Guid? allowanceId);
        string LastFailureMessage(string fallback, int maxLength, ILocalizationService loc);
    }

    /// <summary>A save the plan refused; Code is one of the PlanLimits codes.</summary>
    public sealed record LimitRefusal(string Code);

    public class ApiService : IApiService
    {
        private readonly HttpClient _httpClient;

        private readonly string _baseUrl;

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public string? LastError { get; private set; }

        public int? LastStatusCode { get; private set; }

        public string? LastErrorCode { get; private set; }

        public bool LastFailureWasNetwork { get; private set; }

        private static string ResolveBaseUrl()
        {
            var stored = Preferences.Default.Get("api_base_url", string.Empty);
            if (!string.IsNullOrWhiteSpace(stored))
                return stored.TrimEnd('/') + "/";

            var env = Environment.GetEnvironmentVariable("PRIVAVIO_API");
            if (!string.IsNullOrWhiteSpace(env))
                return env.TrimEnd('/') + "/";

            return "https://api.expense-tracker.example/api/";
        }

        public ApiService()
        {
            _baseUrl = ResolveBaseUrl();
            _httpClient = new HttpClient(CreateHandler())
            {
                BaseAddress = new Uri(_baseUrl)
            };
        }

        private static HttpMessageHandler CreateHandler()
        {
            var socketsHandler = new SocketsHttpHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All
            };
            socketsHandler.SslOptions.RemoteCertificateValidationCallback = TrustCloudflareGatewayCaInDebug;
            return new LocalDateHandler(socketsHandler);
        }

        private static bool TrustCloudflareGatewayCaInDebug(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
            System.Security.Cryptography.X509Certificates.X509Chain? chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;

            // Certificates re-signed by the Cloudflare gateway CA are only accepted in debug builds;
            // release builds keep strict validation.
#if !DEBUG
            return false;
#else
            if (IsCloudflareManagedG2(certificate))
                return true;

            if (chain != null)
            {
                foreach (var element in chain.ChainElements)
                {
                    if (IsCloudflareManagedG2(element.Certificate))
                        return true;
                }
            }

            return false;
#endif
        }

        internal static bool IsCloudflareManagedG2(
            System.Security.Cryptography.X509Certificates.X509Certificate? c)
            => c?.Subject.Contains("Cloudflare Managed G2", StringComparison.OrdinalIgnoreCase) == true
                || c?.Issuer.Contains("Cloudflare Managed G2", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>Base address without the trailing <c>/api</c> segment.</summary>
        public string ApiRoot
        {
            get
            {
                var root = _baseUrl.TrimEnd('/');
                if (root.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                    root = root[..^4];

                return root;
            }
        }

        public void SetAuthToken(string token)
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        public void ClearAuthToken()
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
        }

        public async Task<T?> GetAsync<T>(string endpoint)
        {
            try
            {
                LastFailureWasNetwork = false;
                LastStatusCode = null;
                LastError = null;
                var response = await _httpClient.GetAsync(endpoint);
                if (!response.IsSuccessStatusCode)
                {
                    LastStatusCode = (int)response.StatusCode;
                    LastError = FailureMessage(LastStatusCode.Value, await response.Content.ReadAsStringAsync());
                    return default;
                }

                return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
            }
            catch (Exception ex)
            {
                LastFailureWasNetwork = IsNetworkFailure(ex);
                CrashLog.WriteApiFailure("GET", ex, LastFailureWasNetwork);
                return default;
            }
        }

        public async Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest data)
        {
            try
            {
                LastError = null;
                LastStatusCode = null;
                LastErrorCode = null;
                LastFailureWasNetwork = false;
                var response = await _httpClient.PostAsJsonAsync(endpoint, data);
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    LastStatusCode = (int)response.StatusCode;
                    LastError = FailureMessage((int)response.StatusCode, body);
                    LastErrorCode = TryReadCode(body);
                    return default;
                }

                return string.IsNullOrWhiteSpace(body)
                    ? default
                    : JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastFailureWasNetwork = IsNetworkFailure(ex);
                CrashLog.WriteApiFailure("POST", ex, LastFailureWasNetwork);
                return default;
            }
        }

        /// <summary>Whether a request failed for want of a connection, not on an answer.</summary>
        private static bool IsNetworkFailure(Exception ex) =>
            ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException;

        private static string? TryReadCode(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("code", out var code)
                    && code.ValueKind == JsonValueKind.String)
                {
                    return code.GetString();
                }
            }
            catch
            {
            }

            return null;
        }

        private static string FailureMessage(int statusCode, string body)
        {
            var message = TryReadMessage(body);
            if (!string.IsNullOrWhiteSpace(message))
                return message;

            if (statusCode >= 500)
            {
                var services = Microsoft.Maui.IPlatformApplication.Current?.Services;
                var localization = services?.GetService(typeof(ILocalizationService)) as ILocalizationService;
                var generic = localization?.T("error_generic");
                if (!string.IsNullOrWhiteSpace(generic) && generic != "error_generic")
                    return generic;
            }

            return $"Request failed ({statusCode})";
        }

        private static string? TryReadMessage(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("message", out var message))
                    return message.GetString();
            }
            catch
            {
            }

            return string.IsNullOrWhiteSpace(body) ? null : body.Trim();
        }

        public async Task<TResponse?> PutAsync<TRequest, TResponse>(string endpoint, TRequest data)
        {
            try
            {
                LastError = null;
                LastStatusCode = null;
                LastErrorCode = null;
                LastFailureWasNetwork = false;
                var response = await _httpClient.PutAsJsonAsync(endpoint, data);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LastStatusCode = (int)response.StatusCode;
                    LastError = FailureMessage((int)response.StatusCode, body);
                    LastErrorCode = TryReadCode(body);
                    return default;
                }

                return string.IsNullOrWhiteSpace(body)
                    ? default
                    : JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastFailureWasNetwork = IsNetworkFailure(ex);
                CrashLog.WriteApiFailure("PUT", ex, LastFailureWasNetwork);
                return default;
            }
        }

        public async Task<TResponse?> PostMultipartAsync<TResponse>(
            string endpoint,
            string filePath,
            string formFieldName = "file")
        {
            try
            {
                LastError = null;
                LastStatusCode = null;
                LastErrorCode = null;
                LastFailureWasNetwork = false;

                await using var stream = File.OpenRead(filePath);
                var sniff = new byte[16];
                var sniffLen = await stream.ReadAtLeastAsync(sniff, sniff.Length, throwOnEndOfStream: false);
                stream.Position = 0;

                var contentType = PrivaVio.Core.Services.ReceiptRules.DetectContentType(sniff.AsSpan(0, sniffLen))
                    ?? Path.GetExtension(filePath).ToLowerInvariant() switch
                    {
                        ".png" => "image/png",
                        ".webp" => "image/webp",
                        _ => "image/jpeg",
                    };

                using var content = new MultipartFormDataContent();
                var fileContent = new StreamContent(stream);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                content.Add(fileContent, formFieldName, Path.ChangeExtension(Path.GetFileName(filePath), PrivaVio.Core.Services.ReceiptRules.Extension(contentType)));

                var response = await _httpClient.PostAsync(endpoint, content);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LastStatusCode = (int)response.StatusCode;
                    LastError = FailureMessage((int)response.StatusCode, body);
                    LastErrorCode = TryReadCode(body);
                    return default;
                }

                return string.IsNullOrWhiteSpace(body)
                    ? default
                    : JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastFailureWasNetwork = IsNetworkFailure(ex);
                CrashLog.WriteApiFailure("multipart", ex, LastFailureWasNetwork);
                return default;
            }
        }

        public async Task<TResponse?> PutBytesAsync<TResponse>(string endpoint, byte[] data, string contentType)
        {
            try
            {
                LastError = null;
                LastStatusCode = null;
                LastErrorCode = null;
                LastFailureWasNetwork = false;
                using var content = new ByteArrayContent(data);
                content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                using var response = await _httpClient.PutAsync(endpoint, content);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LastStatusCode = (int)response.StatusCode;
                    LastError = FailureMessage((int)response.StatusCode, body);
                    LastErrorCode = TryReadCode(body);
                    return default;
                }

                return string.IsNullOrWhiteSpace(body)
                    ? default
                    : JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastFailureWasNetwork = IsNetworkFailure(ex);
                CrashLog.WriteApiFailure("bytes", ex, LastFailureWasNetwork);
                return default;
            }
        }

        public async Task<(byte[]? Bytes, string? FileName)> GetFileAsync(string endpoint)
        {
            try
            {
                LastError = null;
                LastStatusCode = null;
                LastErrorCode = null;
                LastFailureWasNetwork = false;
                using var response = await _httpClient.GetAsync(endpoint);
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    LastStatusCode = (int)response.StatusCode;
                    LastError = FailureMessage((int)response.StatusCode, body);
                    LastErrorCode = TryReadCode(body);
                    return (null, null);
                }

                var bytes = await response.Content.ReadAsByteArrayAsync();
                var name = response.Content.Headers.ContentDisposition?.FileNameStar
                    ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
                return (bytes, name);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastFailureWasNetwork = IsNetworkFailure(ex);
                CrashLog.WriteApiFailure("file", ex, LastFailureWasNetwork);
                return (null, null);
            }
        }

        public async Task<bool> DeleteAsync(string endpoint)
        {
            try
            {
                LastError = null;
                LastStatusCode = null;
                LastErrorCode = null;
                LastFailureWasNetwork = false;
                var response = await _httpClient.DeleteAsync(endpoint);
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    LastStatusCode = (int)response.StatusCode;
                    LastError = FailureMessage((int)response.StatusCode, body);
                    LastErrorCode = TryReadCode(body);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LastFailureWasNetwork = IsNetworkFailure(ex);
                CrashLog.WriteApiFailure("DELETE", ex, LastFailureWasNetwork);
                return false;
            }
        }

        /// <summary>The invite by e-mail; on failure the response is null and Error says why.</summary>
        public async Task<(InviteMemberResponse? Response, string? Error)> InviteMemberAsync(Guid groupId, InviteMemberRequest request)
        {
            var response = await PostAsync<InviteMemberRequest, InviteMemberResponse>($"groups/{groupId}/invite", request);
            return (response, response is null ? LastError : null);
        }

        /// <summary>
        /// Creates the group's allowance, or changes the given one with the form's values (no end date
        /// removes it); Limits is set when a plan cap refused it.
        /// </summary>
        public async Task<(bool Ok, AllowanceDto? Saved, LimitRefusal? Limits)> SaveAllowanceAsync(Guid groupId, CreateAllowanceRequest request, Guid? allowanceId)
        {
            var saved = allowanceId is { } id
                ? await PutAsync<UpdateAllowanceRequest, AllowanceDto>($"allowances/{id}", new UpdateAllowanceRequest(request.Amount,
                    request.Frequency, request.Interval, request.EndDate, ClearEndDate: request.EndDate is null,
                    GivenByUserId: request.GivenByUserId, Note: request.Note, GiverUserIds: request.GiverUserIds, StartDate: request.StartDate))
                : await PostAsync<CreateAllowanceRequest, AllowanceDto>($"groups/{groupId}/allowances", request);
            return (saved is not null, saved, PlanLimits.IsLimitCode(LastErrorCode) ? new LimitRefusal(LastErrorCode!) : null);
        }

        /// <summary>
        /// The last failure in words: no connection, the text for its error code (with maxLength
        /// for {0}), the server's message, or else the fallback.
        /// </summary>
        public string LastFailureMessage(string fallback, int maxLength, ILocalizationService loc)
        {
            if (LastFailureWasNetwork) return loc.T("error_connection");
            var key = "err_" + LastErrorCode;
            if (LastErrorCode is not null && loc.T(key) != key) return string.Format(loc.T(key), maxLength);
            return string.IsNullOrWhiteSpace(LastError) ? fallback : LastError;
        }
    }

    /// <summary>
    /// Adds the device's local calendar date to every request.
    /// </summary>
    internal sealed class LocalDateHandler : DelegatingHandler
    {
        public LocalDateHandler(HttpMessageHandler inner) : base(inner) { }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            request.Headers.Remove("X-Local-Date");
            request.Headers.TryAddWithoutValidation(
                "X-Local-Date",
                DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            return base.SendAsync(request, cancellationToken);
        }
    }
}
