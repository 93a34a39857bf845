using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PrivaVio.MAUI.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 standing in for the PrivaVio API: a test primes the answers it
/// needs (method and path, status, JSON body) and reads back what the app sent.
/// </summary>
public sealed class FakeApi : IDisposable
{
    public sealed record Request(string Method, string Path, string Query, string Body, string? Authorization)
    {
        public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    }

    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly HttpListener _listener = new();
    readonly ConcurrentDictionary<string, (int Status, string Body)> _answers = new();
    public ConcurrentQueue<Request> Requests { get; } = new();
    public string BaseUrl { get; }
    /// <summary>While set, answers wait for it (the requests are recorded at once).</summary>
    public TaskCompletionSource? Hold;

    public FakeApi()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/api/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>The status whose answer breaks off before its body, as when the connection drops.</summary>
    public const int Drop = -1;

    /// <summary>Answers METHOD path (without the api/ prefix and query) with a status and a body.</summary>
    public void On(string method, string path, object? body = null, int status = 200) =>
        _answers[method + " " + path] = (status, body is null ? "" : body as string ?? JsonSerializer.Serialize(body, Web));

    public void Reset() { _answers.Clear(); Requests.Clear(); }

    /// <summary>The last request to METHOD path, waiting up to five seconds for it.</summary>
    public async Task<Request> Sent(string method, string path)
    {
        bool Match(Request r) => r.Method == method && r.Path == path;
        await TestApp.Until(() => Requests.Any(Match), method + " " + path);
        return Requests.Last(Match);
    }

    /// <summary>Takes each request as it comes and answers it on its own task, so one that never finishes
    /// (or whose client has gone) holds up no other.</summary>
    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            try { var ctx = await _listener.GetContextAsync(); _ = Task.Run(() => AnswerAsync(ctx)); } catch { }
        }
    }

    async Task AnswerAsync(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url!.AbsolutePath["/api/".Length..];
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            Requests.Enqueue(new Request(ctx.Request.HttpMethod, path, ctx.Request.Url.Query, body,
                ctx.Request.Headers["Authorization"]));
            if (Hold is { } hold) await hold.Task;
            var (status, answer) = _answers.TryGetValue(ctx.Request.HttpMethod + " " + path, out var a) ? a : (404, "");
            if (status == Drop) { ctx.Response.KeepAlive = false; ctx.Response.ContentLength64 = 1; ctx.Response.Close(); return; }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            // A set length, not chunks: an empty chunked write ends the body early, and the stray end
            // that follows spoils the next answer on the same connection.
            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
        catch { ctx.Response.Abort(); }
    }

    public void Dispose() => _listener.Close();
}
