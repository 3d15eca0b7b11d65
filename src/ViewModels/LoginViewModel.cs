/*
 * Drives browser-based sign-in. The commands open the auth service's active-site sign-in or
 * forgot-password page in the default browser and show a localized status while the user continues
 * there. The outcome arrives later through the service's events: a received deep-link token raises
 * SignedIn, and a failure shows its message. Both are marshalled onto the UI dispatcher and clear
 * the waiting flag. Dismissing the view or changing the language also resets the status and the
 * waiting flag.
 */
using System;
using System.Diagnostics;
using System.Windows;
using GallaVia.Localization;
using GallaVia.Services;

namespace GallaVia.ViewModels;

public class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private string? _statusMessage;
    private bool _isWaitingForBrowser;

    public event EventHandler? SignedIn;
    public event EventHandler? Dismissed;

    public LoginViewModel(IAuthService authService)
    {
        _authService = authService;
        // These handlers hand off to methods that marshal onto the UI dispatcher before touching
        // bound properties.
        _authService.DeepLinkTokenReceived += (_, _) => RaiseSignedIn();
        _authService.SignInFailed += (_, message) => ShowSignInFailure(message);

        OpenSignInPageCommand = new RelayCommand(OpenSignInPage);
        OpenForgotPasswordCommand = new RelayCommand(OpenForgotPassword);
        DismissCommand = new RelayCommand(Dismiss);

        // The status text was localized in the old language, so it is cleared rather than
        // translated. SiteDomain is re-announced because it is read afresh from the service's
        // active site.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SiteDomain));
            StatusMessage = null;
            IsWaitingForBrowser = false;
        };
    }

    public string SiteDomain => _authService.ActiveSite.Domain;

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public bool IsWaitingForBrowser
    {
        get => _isWaitingForBrowser;
        private set => SetField(ref _isWaitingForBrowser, value);
    }

    public RelayCommand OpenSignInPageCommand { get; }
    public RelayCommand OpenForgotPasswordCommand { get; }
    public RelayCommand DismissCommand { get; }

    private void OpenSignInPage(object? parameter)
    {
        try
        {
            // BeginSignIn returns the address to open. The waiting flag and message are set only
            // after Process.Start returns, so a failure leaves the view not waiting and shows the
            // error instead.
            var raw = _authService.BeginSignIn(_authService.ActiveSite);
            Process.Start(new ProcessStartInfo(raw) { UseShellExecute = true });
            IsWaitingForBrowser = true;
            StatusMessage = Loc.T("Login.ContinueInBrowser");
        }
        catch (Exception ex)
        {
            // The localized error template is filled with the exception's message.
            StatusMessage = Loc.F("Login.BrowserError", ex.Message);
        }
    }

    private void OpenForgotPassword(object? parameter)
    {
        try
        {
            Process.Start(new ProcessStartInfo(_authService.ActiveSite.ForgotPasswordUrl)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.F("Login.BrowserError", ex.Message);
        }
    }

    private void Dismiss(object? parameter)
    {
        IsWaitingForBrowser = false;
        StatusMessage = null;
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    private void ShowSignInFailure(string message)
    {
        // Dispatcher.Invoke blocks the caller until the UI thread applies the update. If there is
        // no current Application, nothing is updated.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            IsWaitingForBrowser = false;
            StatusMessage = message;
        });
    }

    private void RaiseSignedIn()
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            IsWaitingForBrowser = false;
            StatusMessage = null;
            // SignedIn is raised on the UI thread after the waiting state and status are cleared,
            // so handlers see a reset view.
            SignedIn?.Invoke(this, EventArgs.Empty);
        });
    }
}
