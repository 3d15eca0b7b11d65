/*
 * Defines the fixed set of sign-in sites and picks one by app language or by host name. Each
 * profile then builds its account URLs from its base URL.
 */
using GallaVia.Localization;

namespace GallaVia.Models;

/// <summary>
/// Describes a site the user can sign in through: its canonical host,
/// its absolute base URL, and the WooCommerce My Account URL that carries the
/// desktop sign-in handshake.
/// </summary>
public sealed record SiteProfile(string Domain, string BaseUrl)
{
    public static readonly SiteProfile Weldavan = new("weldavan.example", "https://weldavan.example");
    public static readonly SiteProfile WeldavanTech = new("weldavantech.example", "https://weldavantech.example");

    /// <summary>
    /// FromDomain searches only this array, so it returns one of these two instances or null.
    /// </summary>
    private static readonly SiteProfile[] Known = [Weldavan, WeldavanTech];

    public static IReadOnlyList<SiteProfile> All => Known;

    /// <summary>
    /// The profile matching the System-page language
    /// (Arabic uses the first site, every other language the second).
    /// </summary>
    public static SiteProfile For(AppLanguage language) =>
        language == AppLanguage.Ar ? Weldavan : WeldavanTech;

    /// <summary>Matches a canonical domain, tolerating a leading "www." and other casing.</summary>
    public static SiteProfile? FromDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
            return null;

        var host = domain.Trim().ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal))
            host = host[4..];

        return Known.FirstOrDefault(site => site.Domain == host);
    }

    /// <summary>
    /// Plain concatenation; the known base URLs have no trailing slash, so the path joins without a
    /// double slash.
    /// </summary>
    public string SignInUrl => BaseUrl + "/my-account/?authorize_app=weldavan-desktop";

    public string ForgotPasswordUrl => BaseUrl + "/my-account/lost-password/";
}
