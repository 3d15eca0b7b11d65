/*
 * Sign-in through the browser and the site's account API. BeginSignIn gives the site's sign-in
 * page with a one-time state; the site then opens a weldavan-desktop: link that starts the app
 * (or reaches the running copy), and HandleActivationArgs exchanges that link's code for a token.
 * The token and its site are kept in the app's local data folder, so a sign-in survives a restart.
 * Points, device reports and benchmark uploads go to /wp-json/weldavan/v1/... with that token.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.Services;

public interface IAuthService
{
    event EventHandler? DeepLinkTokenReceived;
    event EventHandler<string>? SignInFailed;
    SiteProfile ActiveSite { get; }
    AuthState State { get; }
    bool IsAuthenticated { get; }
    void SetPreferredSite(SiteProfile site);
    void RegisterUriScheme();
    string BeginSignIn(SiteProfile site);
    Task HandleActivationArgs(string[] args);
    void SignOut();
    Task<UserPointsResponse> GetUserPointsAsync();
    Task<DeductPointsResponse> DeductPointsForTestAsync(bool isFullTest);
    Task<bool> ReportDeviceAsync(DeviceProfile device);
    Task<BenchmarkUploadOutcome> SubmitBenchmarkRunsAsync(BenchmarkUploadPayload payload, object? legacy);
}

public sealed class AuthService : IAuthService
{
    public const string UriScheme = "weldavan-desktop";
    private const string Api = "/wp-json/weldavan/v1/";

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string? _baseUrlOverride;
    private readonly string _sessionPath;
    private string? _token;
    private string? _pendingState;

    public AuthService(SiteProfile site, string? baseUrlOverride = null)
    {
        _baseUrlOverride = string.IsNullOrWhiteSpace(baseUrlOverride) ? null : baseUrlOverride.TrimEnd('/');
        ActiveSite = Resolve(site);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GallaVia");
        _sessionPath = Path.Combine(root, "session.json");
        LoadSession();
    }

    public event EventHandler? DeepLinkTokenReceived;
    public event EventHandler<string>? SignInFailed;

    public SiteProfile ActiveSite { get; private set; }
    public AuthState State { get; private set; } = AuthState.SignedOut;
    public bool IsAuthenticated => _token is not null;

    /// <summary>A signed-in session keeps its own site; the choice applies to the next sign-in.</summary>
    public void SetPreferredSite(SiteProfile site)
    {
        if (!IsAuthenticated) ActiveSite = Resolve(site);
    }

    /// <summary>Per-user registration, so the browser's link starts this app with the link as argument.</summary>
    public void RegisterUriScheme()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{UriScheme}");
            key.SetValue(string.Empty, "URL:GallaVia sign-in");
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
    }

    public string BeginSignIn(SiteProfile site)
    {
        ActiveSite = Resolve(site);
        _pendingState = Guid.NewGuid().ToString("N");
        State = AuthState.WaitingForBrowser;
        return $"{ActiveSite.SignInUrl}&state={_pendingState}";
    }

    /// <summary>Arguments without a sign-in link are ignored.</summary>
    public async Task HandleActivationArgs(string[] args)
    {
        var link = args.FirstOrDefault(a => a.StartsWith(UriScheme + ":", StringComparison.OrdinalIgnoreCase));
        if (link is null) return;

        var query = ParseQuery(link);
        if (_pendingState is null || !query.TryGetValue("state", out var state) || state != _pendingState
            || !query.TryGetValue("code", out var code))
        {
            Fail("Auth.SignInLinkRejected");
            return;
        }

        _pendingState = null;
        try
        {
            using var response = await _http.PostAsJsonAsync(Url("auth/token"), new { code }).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.BadRequest)
            {
                Fail("Auth.TokenRejected");
                return;
            }

            response.EnsureSuccessStatusCode();
            var body = await ReadAsync<TokenExchangeResponse>(response).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body?.Token))
            {
                Fail("Auth.EmptyResponse");
                return;
            }

            _token = body.Token;
            State = AuthState.SignedIn;
            SaveSession();
            DeepLinkTokenReceived?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Fail("Auth.SignInNotCompleted");
        }
    }

    public void SignOut()
    {
        _token = null;
        _pendingState = null;
        State = AuthState.SignedOut;
        try { File.Delete(_sessionPath); } catch (IOException) { }
    }

    public async Task<UserPointsResponse> GetUserPointsAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "user/points", null).ConfigureAwait(false);
        return await ReadAsync<UserPointsResponse>(response).ConfigureAwait(false)
               ?? throw new InvalidOperationException(Loc.T("Auth.EmptyResponse"));
    }

    /// <summary>A refusal comes back as the server's answer (Success false and its message).</summary>
    public async Task<DeductPointsResponse> DeductPointsForTestAsync(bool isFullTest)
    {
        using var response = await SendAsync(HttpMethod.Post, "user/deduct-points", new { test_type = isFullTest ? "full" : "single" }, allowRefusal: true)
            .ConfigureAwait(false);
        return await ReadAsync<DeductPointsResponse>(response).ConfigureAwait(false)
               ?? new DeductPointsResponse { Success = false, Message = Loc.T("Auth.EmptyResponse") };
    }

    public async Task<bool> ReportDeviceAsync(DeviceProfile device)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "device", device).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// An older site without the runs endpoint (404) gets the legacy row instead; once it takes
    /// that row, every run of the payload counts as accepted.
    /// </summary>
    public async Task<BenchmarkUploadOutcome> SubmitBenchmarkRunsAsync(BenchmarkUploadPayload payload, object? legacy)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "benchmark/runs", payload, allowRefusal: true).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound && legacy is not null)
            {
                using var legacyResponse = await SendAsync(HttpMethod.Post, "benchmark", legacy).ConfigureAwait(false);
                return new BenchmarkUploadOutcome(true, payload.Runs.Select(r => r.RunId).ToList(), true, Array.Empty<BenchmarkRunResponseItem>(), null);
            }

            response.EnsureSuccessStatusCode();
            var results = (await ReadAsync<BenchmarkRunsResponse>(response).ConfigureAwait(false))?.Results ?? new List<BenchmarkRunResponseItem>();
            var accepted = results.Where(r => (r.Stored || r.Duplicate) && !string.IsNullOrEmpty(r.RunId)).Select(r => r.RunId!).ToList();
            return new BenchmarkUploadOutcome(true, accepted, false, results, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            return BenchmarkUploadOutcome.Failed(e.Message);
        }
    }

    private sealed record StoredSession(string Token, string Domain);

    /// <summary>
    /// Sends with the session's token. A rejected token puts the service in the Error state; other
    /// failures throw unless the caller reads the refusal itself.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool allowRefusal = false)
    {
        if (_token is null) throw new InvalidOperationException(Loc.T("Auth.NoSession"));
        var request = new HttpRequestMessage(method, Url(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType());

        var response = await _http.SendAsync(request).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            response.Dispose();
            State = AuthState.Error;
            throw new InvalidOperationException(Loc.T("Auth.TokenRejected"));
        }

        if (!allowRefusal && !response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new HttpRequestException($"{path}: {(int)response.StatusCode}", null, response.StatusCode);
        }

        return response;
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response) where T : class
    {
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonSerializer.Deserialize<T>(text); }
        catch (JsonException) { return null; }
    }

    private Uri Url(string path) => new(new Uri(ActiveSite.BaseUrl), Api + path);

    private SiteProfile Resolve(SiteProfile site) => _baseUrlOverride is null ? site : site with { BaseUrl = _baseUrlOverride };

    /// <summary>A failed sign-in leaves a session that is already held signed in.</summary>
    private void Fail(string key)
    {
        State = _token is null ? AuthState.Error : AuthState.SignedIn;
        SignInFailed?.Invoke(this, Loc.T(key));
    }

    private static Dictionary<string, string> ParseQuery(string link)
    {
        int start = link.IndexOf('?');
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (start < 0) return result;
        foreach (var pair in link[(start + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            result[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].TrimEnd('/')) : string.Empty;
        }

        return result;
    }

    private void LoadSession()
    {
        try
        {
            var stored = JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(_sessionPath));
            if (stored is null || string.IsNullOrEmpty(stored.Token)) return;
            _token = stored.Token;
            ActiveSite = Resolve(SiteProfile.FromDomain(stored.Domain) ?? ActiveSite);
            State = AuthState.SignedIn;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private void SaveSession()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
            File.WriteAllText(_sessionPath, JsonSerializer.Serialize(new StoredSession(_token!, ActiveSite.Domain)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
