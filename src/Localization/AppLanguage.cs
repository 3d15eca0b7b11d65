namespace GallaVia.Localization;

/// <summary>The UI languages; Ar picks the first sign-in site (SiteProfile.For).</summary>
public enum AppLanguage
{
    Persian,
    English,
    Ar,
}
