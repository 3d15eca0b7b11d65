/*
 * Stand-in for the site's account API, so the app's sign-in, points, device report, upload and
 * update check run against this machine. Point the app at it with "site_base_url" in settings.json.
 * The sign-in page hands back a one-time code at once (no accounts, no passwords); points are
 * never granted, so every paid start is refused; uploads are kept in memory for this run only.
 * The update check offers the version in GALLAVIA_LATEST_VERSION (with the ';'-separated lines of
 * GALLAVIA_UPDATE_NOTES as its notes) and no update while that setting is empty; the app itself
 * compares the offer with its own version.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SiteStandIn;

/// <summary>
/// Runs one listener loop on a background task that the constructor starts. Requests are handled
/// one after another, each response is closed, and a JSON or invalid-operation error becomes status
/// 400. A code made by the /my-account redirect can be traded once at auth/token for a token. Every
/// API route after that check needs the token as a Bearer header, or it gets 401. Run ids posted to
/// benchmark/runs are kept for the server's lifetime, so posting an id again returns it as a
/// duplicate rather than stored.
/// </summary>
public sealed class SiteStandInServer : IDisposable
{
    private const string Api = "/wp-json/weldavan/v1/";
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte> _codes = new();
    private readonly ConcurrentDictionary<string, byte> _tokens = new();
    private readonly ConcurrentDictionary<string, byte> _runIds = new();
    private readonly string? _latestVersion;
    private readonly string[] _notes;

    public SiteStandInServer(string baseUrl, string? latestVersion = null, params string[] notes)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _latestVersion = string.IsNullOrWhiteSpace(latestVersion) ? null : latestVersion.Trim();
        _notes = notes;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public static void Main(string[] args)
    {
        using var server = new SiteStandInServer(args.FirstOrDefault() ?? "http://localhost:5088",
            Environment.GetEnvironmentVariable("GALLAVIA_LATEST_VERSION"),
            (Environment.GetEnvironmentVariable("GALLAVIA_UPDATE_NOTES") ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        Console.WriteLine($"Site stand-in at {server.BaseUrl}; stop it with Ctrl+C.");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }

            try { await HandleAsync(context.Request, context.Response); }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { context.Response.StatusCode = 400; }
            finally { context.Response.Close(); }
        }
    }

    private async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        if (path.StartsWith("/my-account", StringComparison.Ordinal) && request.QueryString["authorize_app"] is { } scheme)
        {
            var code = Guid.NewGuid().ToString("N");
            _codes[code] = 0;
            response.Redirect($"{scheme}:?code={code}&state={Uri.EscapeDataString(request.QueryString["state"] ?? "")}");
            return;
        }

        if (!path.StartsWith(Api, StringComparison.Ordinal))
        {
            response.StatusCode = 404;
            return;
        }

        var route = $"{request.HttpMethod} {path[Api.Length..]}";
        var body = request.HasEntityBody ? JsonNode.Parse(request.InputStream) : null;
        if (route == "GET app-update")
        {
            await WriteAsync(response, new JsonObject
            {
                ["available"] = _latestVersion is not null,
                ["version"] = _latestVersion,
                ["notes"] = new JsonObject { ["en"] = new JsonArray(_notes.Select(n => (JsonNode?)n).ToArray()) },
            });
            return;
        }

        if (route == "POST auth/token")
        {
            if (body?["code"]?.GetValue<string>() is not { } code || !_codes.TryRemove(code, out _))
            {
                response.StatusCode = 400;
                return;
            }

            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = 0;
            await WriteAsync(response, new JsonObject { ["token"] = token });
            return;
        }

        var auth = request.Headers["Authorization"];
        if (auth is null || !auth.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.ContainsKey(auth[7..]))
        {
            response.StatusCode = 401;
            return;
        }

        switch (route)
        {
            case "GET user/points":
                await WriteAsync(response, new JsonObject { ["points"] = 0, ["username"] = "stand-in", ["exempt_from_points"] = false });
                break;
            case "POST user/deduct-points":
                await WriteAsync(response, new JsonObject
                {
                    ["success"] = false,
                    ["remaining_points"] = 0,
                    ["message"] = "The site stand-in grants no points.",
                });
                break;
            case "POST device":
            case "POST benchmark":
                await WriteAsync(response, new JsonObject { ["success"] = true });
                break;
            case "POST benchmark/runs":
                var results = new JsonArray();
                foreach (var run in body?["runs"]?.AsArray() ?? new JsonArray())
                {
                    var id = run?["run_id"]?.GetValue<string>();
                    var isNew = id is not null && _runIds.TryAdd(id, 0);
                    results.Add(new JsonObject
                    {
                        ["run_id"] = id,
                        ["stored"] = isNew,
                        ["duplicate"] = id is not null && !isNew,
                        ["error"] = id is null ? "run_id missing" : null,
                    });
                }

                await WriteAsync(response, new JsonObject { ["results"] = results });
                break;
            default:
                response.StatusCode = 404;
                break;
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
}
