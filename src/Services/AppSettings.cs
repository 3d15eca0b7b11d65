/*
 * Holds the saved language, the notice dismissal flag and the skipped update version, serialized
 * as JSON under the names given by JsonPropertyName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GallaVia.Localization;

namespace GallaVia.Services;

/// <summary>
/// Settings serialize with snake_case property names.
/// </summary>
public sealed class AppSettings
{
    [JsonPropertyName("language")]
    public string Language { get; set; } = "fa";

    /// <summary>
    /// Only an exact "en" maps to English; any other stored value, including "EN" or null, falls
    /// back to Persian. JsonIgnore keeps this derived value out of the file.
    /// </summary>
    [JsonIgnore]
    public AppLanguage AppLanguage => Language == "en" ? AppLanguage.English : AppLanguage.Persian;

    [JsonPropertyName("pawnio_notice_dismissed")]
    public bool PawnIoNoticeDismissed { get; set; }

    /// <summary>
    /// The exact version a user has chosen to skip (e.g. "1.3.1"). Stored as a specific
    /// version rather than a boolean so that skipping one release can never permanently
    /// silence a newer one — if the remote latest isn't <em>exactly</em> this version,
    /// the notice is offered again.
    /// </summary>
    [JsonPropertyName("dismissed_update_version")]
    public string? DismissedUpdateVersion { get; set; }

    /// <summary>
    /// Points every site call at another base address (e.g. a stand-in server on this machine);
    /// absent, the sites of SiteProfile are used unchanged.
    /// </summary>
    [JsonPropertyName("site_base_url")]
    public string? SiteBaseUrl { get; set; }
}
