/*
 * Backs the update notice: it asks the update service for a newer build, hides one that is not
 * above the version the user dismissed, and exposes the card's text and commands. Assigning Update
 * resets the notes toggle and the open-failure message and re-raises every text property. A
 * language change re-raises that same set through the weak subscription. Versions are compared as
 * Version objects and stored and shown with four components.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels;

/// <summary>
/// State behind the update card: what was found, and the three commands the
/// card offers. Versions are shown and dismissed at revision precision.
/// </summary>
/// <remarks>
/// <para><b>WeakEventManager is load-bearing.</b> <see cref="Loc"/> is a process-lifetime singleton, so
/// a plain <c>+=</c> would pin this VM for the app's lifetime.</para>
/// </remarks>
public class UpdateNoticeViewModel : ViewModelBase
{
    private readonly IUpdateCheckService _updateCheck;
    private readonly IAppSettingsService _settings;
    /// <summary>
    /// Called on every CheckAsync, so the site profile current at check time is used.
    /// </summary>
    private readonly Func<SiteProfile> _site;
    /// <summary>
    /// Returns true when the URL was opened and defaults to OpenInBrowser; a caller may supply a
    /// different opener.
    /// </summary>
    private readonly Func<string, bool> _openUrl;
    private AppUpdateInfo? _update;
    private bool _isNotesExpanded;
    private string? _openFailedMessage;

    public UpdateNoticeViewModel(IUpdateCheckService updateCheck, IAppSettingsService settings, Func<SiteProfile> site, Func<string, bool>? openUrl = null)
    {
        _updateCheck = updateCheck;
        _settings = settings;
        _site = site;
        _openUrl = openUrl ?? OpenInBrowser;
        DownloadCommand = new RelayCommand(_ => Download());
        DismissCommand = new RelayCommand(_ => Dismiss());
        ToggleNotesCommand = new RelayCommand(_ => IsNotesExpanded = !IsNotesExpanded);
        System.Windows.WeakEventManager<Localization.Loc, EventArgs>.AddHandler(Localization.Loc.Instance, nameof(Localization.Loc.LanguageChanged), (_, _) => RaiseTextChanged());
    }

    /// <summary>The running version rendered at revision precision (e.g. 1.1.0.2).</summary>
    public string AppVersion => _updateCheck.CurrentVersion.ToString(4);

    public string AppVersionLabel => Loc.F("Update.CurrentVersion", AppVersion);

    public AppUpdateInfo? Update
    {
        get => _update;
        private set
        {
            // Assigning an equal value, by the type's default equality, changes nothing, so the
            // notes state and error message are kept.
            if (!SetField(ref _update, value)) return;
            IsNotesExpanded = false;
            OpenFailedMessage = null;
            RaiseTextChanged();
        }
    }

    public bool IsAvailable => Update is not null;

    public string Title => Update is { } u ? Loc.F("Update.Available", u.Version.ToString(4)) : string.Empty;

    public string Summary
    {
        get
        {
            if (Update is not { } u) return string.Empty;
            var parts = new List<string> { Loc.F("Update.YouHave", AppVersion) };
            // The release date is formatted with the invariant culture as year-month-day, whatever
            // the UI language is.
            if (u.Released is { } released)
                parts.Add(Loc.F("Update.Released", released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            if (u.FileSizeBytes > 0)
                parts.Add(Loc.F("Update.Size", Math.Max(1, u.FileSizeBytes / 1_000_000.0).ToString("N0", CultureInfo.InvariantCulture)));
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// Persian notes are chosen when the UI language is Persian, and an empty list is returned when
    /// there is no update.
    /// </summary>
    public IReadOnlyList<string> Notes => Update?.NotesFor(Loc.Instance.Language == AppLanguage.Persian) ?? Array.Empty<string>();

    public bool HasNotes => Notes.Count > 0;

    public bool IsNotesExpanded
    {
        get => _isNotesExpanded;
        set => SetField(ref _isNotesExpanded, value);
    }

    /// <summary>"Download" when there is no update or it is a direct download; otherwise the label
    /// that sends the user to the site.</summary>
    public string DownloadLabel => Update is null or { IsDirectDownload: true } ? Loc.T("Update.Download") : Loc.T("Update.OpenSite");

    public string? OpenFailedMessage
    {
        get => _openFailedMessage;
        private set => SetField(ref _openFailedMessage, value);
    }

    public RelayCommand DownloadCommand { get; }
    public RelayCommand DismissCommand { get; }
    public RelayCommand ToggleNotesCommand { get; }

    public async Task CheckAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the Update setter raises its
        // change events on the calling (UI) thread. A null result leaves any earlier Update in
        // place.
        var found = await _updateCheck.CheckAsync(_site(), CancellationToken.None).ConfigureAwait(true);
        if (found is null) return;

        if (UpdateCheckService.TryParseVersion(_settings.Current.DismissedUpdateVersion, out var dismissed)
            && found.Version <= dismissed)
            return;

        Update = found;
    }

    private void Download()
    {
        if (Update is not { } update) return;
        // A failed open shows a message naming the URL, and a successful open clears any earlier
        // message.
        OpenFailedMessage = _openUrl(update.DownloadUrl) ? null : Loc.F("Update.OpenFailed", update.DownloadUrl);
    }

    private void Dismiss()
    {
        if (Update is not { } update) return;
        // The dismissed version is stored before Update is cleared, and clearing Update re-raises
        // the text so IsAvailable turns false.
        _settings.SetDismissedUpdateVersion(update.Version.ToString(4));
        Update = null;
    }

    private void RaiseTextChanged()
    {
        // IsNotesExpanded and OpenFailedMessage are left out because their own setters already
        // notify.
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(DownloadLabel));
        OnPropertyChanged(nameof(AppVersionLabel));
    }

    private static bool OpenInBrowser(string url)
    {
        // Only absolute http or https URLs are opened, and anything else returns false without
        // starting a process.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;
        try
        {
            // UseShellExecute hands the URL to the shell's default handler, and any failure
            // returns false, so Download shows the failure message.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception) { return false; }
    }
}
