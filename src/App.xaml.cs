/*
 * Starts the application, or, if another copy already holds the single-instance lock, forwards
 * this process's arguments to that copy and shuts down. The first copy loads settings, applies the
 * saved language and may show the modal driver notice. It then builds the hardware and auth
 * services and the main view model, starts listening for forwarded arguments, handles its own
 * arguments and shows the main window. On exit the result-page reader shuts down before the
 * hardware service and the instance manager are disposed.
 */
using GallaVia.Helpers;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;
using GallaVia.ViewModels;
using GallaVia.Views;
using System.Windows;
using System.Windows.Threading;

namespace GallaVia;

public partial class App : System.Windows.Application
{
    private SingleInstanceManager? _instanceManager;
    private IHardwareInfoService? _hardwareInfoService;
    private IAuthService? _authService;
    private MainViewModel? _mainViewModel;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Hooked first, so any later exception on the UI dispatcher reaches the warning handler
        // below.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        _instanceManager = new SingleInstanceManager();
        if (!_instanceManager.TryAcquire())
        {
            // A second copy builds no services; it only passes its arguments on and exits.
            SingleInstanceManager.ForwardArgsToPrimaryInstance(e.Args);
            Shutdown();
            return;
        }

        var settingsService = new AppSettingsService();
        Loc.Instance.SetLanguage(settingsService.Current.AppLanguage);
        EnsurePawnIoNoticeShown(settingsService);
        _hardwareInfoService = new HardwareInfoService();

        var site = SiteProfile.For(settingsService.Current.AppLanguage);
        _authService = new AuthService(site, settingsService.Current.SiteBaseUrl);
        _authService.RegisterUriScheme();

        _mainViewModel = new MainViewModel(_hardwareInfoService, _authService, settingsService);

        // Forwarded arguments are marshalled onto the UI thread with Dispatcher.Invoke before the
        // auth service sees them.
        _instanceManager.ActivationArgsReceived += (_, args) =>
        {
            Dispatcher.Invoke(() => _authService.HandleActivationArgs(args));
        };
        // Listening begins only after the handler is attached, so no forwarded arguments are
        // raised while nothing is subscribed.
        _instanceManager.StartListening();

        // The first copy's own arguments go through the same handler as forwarded ones.
        _authService.HandleActivationArgs(e.Args);

        var window = new MainWindow { DataContext = _mainViewModel };
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Close the GeekBench WebView2 reader before anything else can decide to kill
        // the process. WebView2 renders in msedgewebview2.exe, a separate process that
        // outlives us unless the environment is explicitly disposed.
        GeekbenchResultPageReader.Shutdown();
        _hardwareInfoService?.Dispose();
        _instanceManager?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Skips the notice when the driver is installed, when it was dismissed earlier, or when there
    /// is no bundled installer.
    /// </summary>
    private static void EnsurePawnIoNoticeShown(IAppSettingsService settings)
    {
        try
        {
            var pawnIo = new PawnIoService();
            if (pawnIo.IsInstalled
                || settings.Current.PawnIoNoticeDismissed
                || pawnIo.BundledInstallerPath is null)
            {
                return;
            }

            var noticeVm = new PawnIoNoticeViewModel(pawnIo);
            var previousShutdownMode = Current.ShutdownMode;
            // Under the default shutdown mode, closing this first and only window would end the
            // application; explicit mode keeps it alive while the dialog runs.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                var noticeWindow = new PawnIoNoticeWindow(noticeVm);
                noticeWindow.ShowDialog();
            }
            finally
            {
                // The dialog became Current.MainWindow as the first window created, so this is
                // cleared for the real main window.
                Current.MainWindow = null;
                Current.ShutdownMode = previousShutdownMode;
            }

            // Dismissal is saved only if the user chose not to be asked again and did not install
            // during this dialog.
            if (noticeVm.DontAskAgain && !noticeVm.InstalledDuringThisDialog)
            {
                settings.SetPawnIoNoticeDismissed(true);
            }
        }
        catch (Exception)
        {
            // Never let a PawnIO probe failure block startup.
        }
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The exception is marked handled, so the application keeps running after any UI-thread
        // exception.
        MessageBox.Show(
            Loc.F("App.UnexpectedError.Body", e.Exception.Message),
            Loc.T("App.UnexpectedError.Title"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        e.Handled = true;
    }
}
