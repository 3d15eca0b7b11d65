/*
 * Backs a start-up notice that offers to run a bundled driver installer and then either closes or
 * reports the outcome. The install command runs InstallAsync, which sets IsInstalling for the
 * duration, awaits the service's installer and then re-reads the service's IsInstalled state to
 * decide success. On success it raises CloseRequested; otherwise it leaves a status message and
 * the dialog stays open. Continue is disabled while an install runs.
 */
using GallaVia.Localization;
using GallaVia.Services;

namespace GallaVia.ViewModels;

/// <summary>
/// View-model for the start-up dialog that warns the user when the PawnIo
/// driver is missing, and offers an inline install.
/// </summary>
public sealed class PawnIoNoticeViewModel : ViewModelBase
{
    private readonly IPawnIoService _pawnIo;
    private bool _isInstalling;
    private bool _dontAskAgain;
    private string? _statusMessage;

    public PawnIoNoticeViewModel(IPawnIoService pawnIo)
    {
        _pawnIo = pawnIo;

        // Both conditions are re-read whenever WPF requeries commands, so the button is disabled
        // during an install and whenever the service reports no installer path.
        InstallCommand = new AsyncRelayCommand(
            InstallAsync,
            () => !IsInstalling && HasBundledInstaller);

        ContinueCommand = new RelayCommand(
            () => CloseRequested?.Invoke(this, EventArgs.Empty),
            () => !IsInstalling);
    }

    /// <summary>Raised when the dialog should close (continue or after install).</summary>
    public event EventHandler? CloseRequested;

    public AsyncRelayCommand InstallCommand { get; }

    public RelayCommand ContinueCommand { get; }

    /// <summary>Whether a bundled installer is available to launch.</summary>
    public bool HasBundledInstaller => _pawnIo.BundledInstallerPath is not null;

    /// <summary>True when the user installed the driver from this dialog.</summary>
    public bool InstalledDuringThisDialog { get; private set; }

    /// <summary>Whether the installer is currently running.</summary>
    public bool IsInstalling
    {
        get => _isInstalling;
        private set => SetField(ref _isInstalling, value);
    }

    /// <summary>When checked, the dialog will not be shown on the next launch.</summary>
    public bool DontAskAgain
    {
        get => _dontAskAgain;
        set => SetField(ref _dontAskAgain, value);
    }

    /// <summary>Short status message shown after an install attempt.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    private async Task InstallAsync()
    {
        IsInstalling = true;
        StatusMessage = Loc.T("PawnIo.Status.Running");
        try
        {
            var (succeeded, error) = await _pawnIo.RunBundledInstallerAsync().ConfigureAwait(true);

            if (_pawnIo.IsInstalled)
            {
                InstalledDuringThisDialog = true;
                StatusMessage = Loc.T("PawnIo.Status.Success");
                CloseRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // The returned flag alone never counts as success: a reported success with the driver
            // still absent, or a failure with a null error, shows the cancelled text; only a
            // failure carrying an error string shows the failed text with that error.
            StatusMessage = succeeded || error is null ? Loc.T("PawnIo.Status.Cancelled") : Loc.F("PawnIo.Status.Failed", error);
        }
        finally
        {
            // Runs even when the installer call throws, so both commands become enabled again.
            IsInstalling = false;
        }
    }
}
