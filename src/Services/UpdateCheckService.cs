/*
 * Queries a site's update endpoint and returns an AppUpdateInfo only when the server reports a
 * version strictly newer than the running build. CheckAsync builds the request URL and reads the
 * JSON payload. It then passes each field through a static helper: TryParseVersion,
 * SafeDownloadUrl, ParseDate and CleanNotes. Network, timeout, JSON and URI failures all end in
 * null. The single HttpClient lives as long as the service, and Dispose releases it.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GallaVia.Models;

namespace GallaVia.Services;

/// <summary>A newer app build offered by a site.</summary>
public sealed class AppUpdateInfo
{
    public required Version Version { get; init; }

    /// <summary>Where the download button points — the site itself when no direct file is published.</summary>
    public required string DownloadUrl { get; init; }

    /// <summary>True when the file URL passed the hostname/HTTPS guard.</summary>
    public bool IsDirectDownload { get; init; }

    /// <summary>Release date, else the file's modification time; shown as a subtitle only.</summary>
    public DateTime? Released { get; init; }

    /// <summary>File size in bytes (0 when unknown).</summary>
    public long FileSizeBytes { get; init; }

    /// <summary>"What's new" lines in the user's language, falling back to the other one.</summary>
    public IReadOnlyList<string> NotesFor(bool persian) => persian
        ? (NotesFa.Count > 0 ? NotesFa : NotesEn)
        : (NotesEn.Count > 0 ? NotesEn : NotesFa);

    /// <summary>
    /// Both lists default to empty, never null, which NotesFor relies on when it checks Count.
    /// </summary>
    public IReadOnlyList<string> NotesFa { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NotesEn { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Asks a site's app-update endpoint whether a newer app build exists. The
/// response may carry a direct file <c>download_url</c> (accepted only for a
/// known site's host over HTTPS), a release date or file modification time,
/// the file size, and "notes" with separate "fa" and "en" lines. A
/// <c>download_url</c> that fails validation only loses the direct-file
/// behaviour — the update still points at the site.
/// </summary>
public sealed class UpdateCheckService : IUpdateCheckService, IDisposable
{
    /// <summary>
    /// Blank lines are dropped before the line cap, so 50 lines with 10 blank keep all 40 text
    /// lines; a 500-character line keeps its first 400 characters after trimming.
    /// </summary>
    private const int MaxNoteLines = 40;
    private const int MaxNoteLength = 400;

    private readonly HttpClient _http;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    private sealed class UpdateResponse
    {
        [JsonPropertyName("available")] public bool Available { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("released")] public string? Released { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("file_modified")] public string? FileModified { get; set; }
        [JsonPropertyName("file_size")] public long FileSize { get; set; }
        [JsonPropertyName("notes")] public NotesBlock? Notes { get; set; }
    }

    private sealed class NotesBlock
    {
        [JsonPropertyName("fa")] public List<string>? Fa { get; set; }
        [JsonPropertyName("en")] public List<string>? En { get; set; }
    }

    // Test seam: the handler lets tests stub the wire without touching the network.
    public UpdateCheckService(HttpMessageHandler? handler = null, Version? currentVersion = null)
    {
        // One client serves every check for this instance; a stub handler from tests replaces the
        // real network stack.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(10);
        _http.DefaultRequestHeaders.Accept.Add(new("application/json"));
        CurrentVersion = Normalize(
            currentVersion ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
            ?? new Version(0, 0, 0, 0));
    }

    public Version CurrentVersion { get; }

    public async Task<AppUpdateInfo?> CheckAsync(SiteProfile site, CancellationToken cancellationToken = default)
    {
        try
        {
            var requestUrl = new Uri(new Uri(site.BaseUrl), "/wp-json/weldavan/v1/app-update");
            using var response = await _http.GetAsync(requestUrl, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            var payload = await response.Content
                .ReadFromJsonAsync<UpdateResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            if (payload is null || !payload.Available) return null;
            if (!TryParseVersion(payload.Version, out var serverVersion)) return null;
            if (serverVersion <= CurrentVersion) return null;

            // When the link is rejected, DownloadUrl falls back to the site's base URL and
            // IsDirectDownload is false; a negative file_size is stored as 0.
            var directUrl = SafeDownloadUrl(payload.DownloadUrl);
            return new AppUpdateInfo
            {
                Version = serverVersion,
                DownloadUrl = directUrl ?? site.BaseUrl,
                IsDirectDownload = directUrl is not null,
                Released = ParseDate(payload.Released) ?? ParseDate(payload.FileModified),
                FileSizeBytes = Math.Max(0L, payload.FileSize),
                NotesFa = CleanNotes(payload.Notes?.Fa),
                NotesEn = CleanNotes(payload.Notes?.En),
            };
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or UriFormatException)
        {
            // The 10-second timeout surfaces as TaskCanceledException, so a slow site also counts
            // as no update.
            return null;
        }
    }

    /// <summary>
    /// Accept a direct download only when it points at a known site's hostname
    /// (or a subdomain of it), over HTTPS, with no userinfo — IDN-normalised and
    /// compared in lower case. Anything else is rejected and the button falls
    /// back to the site.
    /// </summary>
    public static string? SafeDownloadUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)) return null;
        if (parsed.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(parsed.UserInfo)) return null;
        // IdnHost gives the punycode form of the host; the suffix test needs the leading dot, so
        // 'dl.example.com' matches 'example.com' but 'myexample.com' does not.
        var host = parsed.IdnHost.ToLowerInvariant();
        var allowed = SiteProfile.All.Any(site =>
            host == site.Domain || host.EndsWith("." + site.Domain, StringComparison.Ordinal));
        return allowed ? parsed.AbsoluteUri : null;
    }

    /// <summary>
    /// Strictly parse a server version (2–4 components of 1–4 ASCII digits each,
    /// no signs or spaces); missing components are 0.
    /// </summary>
    public static bool TryParseVersion(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split('.');
        // Input like '3' or '1.2.3.4.5' fails here; the loop then rejects empty parts, signs and
        // non-ASCII digits such as Persian numerals.
        if (parts.Length is < 2 or > 4) return false;

        Span<int> numbers = stackalloc int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part.Length is > 4 or 0) return false;
            if (part.Any(c => !char.IsAsciiDigit(c))) return false;
            // With at most four digits each value stays within 0-9999, so int.Parse cannot
            // overflow and the Version constructor never gets a negative part.
            numbers[i] = int.Parse(part, CultureInfo.InvariantCulture);
        }

        version = new(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Text without an offset is read as UTC and the result kept in UTC; null or unparsable text
    /// gives null, letting CheckAsync fall back from the release date to the file time.
    /// </summary>
    private static DateTime? ParseDate(string? text) =>
        DateTime.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : null;

    /// <summary>Caps a notes block at 40 lines of 400 characters.</summary>
    private static IReadOnlyList<string> CleanNotes(IEnumerable<string>? lines) =>
        lines?.Where(l => !string.IsNullOrWhiteSpace(l))
               .Take(MaxNoteLines)
               .Select(l => l.Trim().Length <= MaxNoteLength ? l.Trim() : l.Trim()[..MaxNoteLength])
               .ToList()
        ?? (IReadOnlyList<string>)Array.Empty<string>();

    /// <summary>
    /// After disposal the HttpClient is gone, so CheckAsync must not be called again.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

public interface IUpdateCheckService
{
    Version CurrentVersion { get; }
    Task<AppUpdateInfo?> CheckAsync(SiteProfile site, CancellationToken cancellationToken = default);
}
