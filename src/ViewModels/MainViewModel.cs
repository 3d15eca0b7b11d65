/*
 * Drives the main window: it loads the machine's static specs and live sensor readings, tracks
 * sign-in and the account points balance, and starts paid test suites, external benchmark runs and
 * the storage test. The completed steps of finished, cancelled or discarded sessions are folded
 * into one accumulated report. That report is graded, persisted through the submission-state
 * service, uploaded when it holds a CPU or GPU result, and read by both the result screen and the
 * PDF export. Navigation always swaps CurrentViewModel and CurrentView together. Start commands
 * stay disabled until InitializeAsync has loaded Specs and cleared IsBusy. Starting while signed
 * out opens the login prompt, and the start is replayed once sign-in succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GallaVia.Helpers;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;
using GallaVia.Services.Reports;
using GallaVia.Views;

namespace GallaVia.ViewModels;

public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Cap on each load-history collection. AppendHistorySample removes the oldest value when a
    /// 91st arrives, so each chart holds at most 90 readings.
    /// </summary>
    private const int MaxHistorySamples = 90;

    private readonly IHardwareInfoService _hardwareInfo;
    private readonly IAuthService _authService;
    private readonly IBenchmarkEngine _benchmarkEngine;
    private readonly IBatteryService _batteryService;
    private readonly IBenchmarkSubmissionStateService _submissionState;
    private readonly IDeviceReportStateService _deviceReportState;
    private readonly IStorageResultStore _storageResultStore;
    private readonly IExternalBenchmarkSettingsService _externalBenchmarkSettingsService;
    private readonly IExternalBenchmarkCsvService _externalBenchmarkCsvService;
    private readonly IAppSettingsService _settings;
    private readonly IBenchmarkSessionStore _sessionStore;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Resumable session found in the session store for this device and shown by the dashboard
    /// banner. It is null when there is none, and while a suite is running.
    /// </summary>
    private BenchmarkSession? _pendingSession;
    private AppView _currentView = AppView.Dashboard;
    private ViewModelBase? _currentViewModel;
    private SystemSpecs? _specs;
    /// <summary>
    /// Starts as an empty snapshot so bindings have an object to read before the first sensor event
    /// arrives.
    /// </summary>
    private SensorSnapshot _telemetry = new();
    private int _points;
    /// <summary>
    /// Exemption flag reported by the server with the balance; SignOut resets it to false.
    /// </summary>
    private bool _isPointsExempt;
    private string? _statusMessage;
    private bool _isBusy;
    private bool _isLoginPromptVisible;
    /// <summary>
    /// Passed to TestSuiteViewModel as a TimeSpan each time a suite launches, so changing it
    /// mid-run doesn't affect that run.
    /// </summary>
    private int _selectedPerformanceDurationMinutes = 3;
    /// <summary>
    /// Running total of every merged result. It stays null until the first merge or until
    /// InitializeAsync loads a saved report.
    /// </summary>
    private FinalBenchmarkReport? _accumulatedReport;
    /// <summary>
    /// Recomputed from the whole accumulated report on every merge, so it grades the device rather
    /// than the last run.
    /// </summary>
    private string? _deviceGrade;
    private readonly DispatcherTimer _pointsTimer;
    /// <summary>
    /// Set only for the duration of RefreshPointsAsync and checked by AutoRefreshPointsAsync, so a
    /// timer tick never overlaps a refresh that is still awaiting the server.
    /// </summary>
    private bool _isRefreshingPoints;

    private static readonly TimeSpan PointsAutoRefreshInterval = TimeSpan.FromMinutes(5);

    // When the login prompt was opened by a test start, that test starts
    // automatically once the user has signed in instead of needing a second
    // click.
    private bool _pendingStartAfterLogin;
    /// <summary>
    /// A null value here means the full plan, so _pendingStartAfterLogin, not this field, records
    /// whether a start is owed.
    /// </summary>
    private IEnumerable<TestModule>? _pendingModulesAfterLogin;

    public AppView CurrentView
    {
        get => _currentView;
        private set => SetField(ref _currentView, value);
    }

    public ViewModelBase? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetField(ref _currentViewModel, value);
    }

    public SystemSpecs? Specs
    {
        get => _specs;
        private set
        {
            // Display panel rows are rebuilt only when the specs object actually changes. Null
            // specs give an empty list, which turns HasDisplayPanels false.
            if (!SetField(ref _specs, value)) return;
            DisplayPanels = value?.Displays.Select(d => new DisplayPanelViewModel(d)).ToList()
                            ?? new List<DisplayPanelViewModel>();
            OnPropertyChanged(nameof(DisplayPanels));
            OnPropertyChanged(nameof(HasDisplayPanels));
        }
    }

    public IReadOnlyList<DisplayPanelViewModel> DisplayPanels { get; private set; } = new List<DisplayPanelViewModel>();
    public bool HasDisplayPanels => DisplayPanels.Count > 0;
    public SensorSnapshot Telemetry
    {
        get => _telemetry;
        private set => SetField(ref _telemetry, value);
    }
    public int Points
    {
        get => _points;
        private set
        {
            if (SetField(ref _points, value))
            {
                // PointsLabel is computed from Points, so its change is raised alongside.
                OnPropertyChanged(nameof(PointsLabel));
            }
        }
    }

    /// <summary>
    /// The invariant culture groups digits with commas, so 12345 points always reaches the
    /// localized template as "12,345", whatever the UI language.
    /// </summary>
    public string PointsLabel => Loc.F("Header.Points", Points.ToString("N0", CultureInfo.InvariantCulture));

    /// <summary>
    /// Shown in the header account strip while signed in, so it's always
    /// clear which country/language account the current points balance
    /// belongs to. Null when signed out (that state shows the sign-in button
    /// instead).
    /// </summary>
    public string? AccountSiteDomain => _authService.IsAuthenticated ? _authService.ActiveSite.Domain : null;

    public bool IsEnglish
    {
        get => Loc.Instance.IsEnglish;
        // Assigning false does nothing, so only the option being selected switches the language.
        set
        {
            if (value)
            {
                SetLanguage(AppLanguage.English);
            }
        }
    }

    public bool IsPersian
    {
        get => Loc.Instance.IsPersian;
        set
        {
            if (value)
            {
                SetLanguage(AppLanguage.Persian);
            }
        }
    }

    private void SetLanguage(AppLanguage language)
    {
        // Returns early when the language is unchanged, so reselecting the current option neither
        // resets the preferred site nor clears the status.
        if (Loc.Instance.Language == language) return;
        // The preferred account site follows the language. The localization singleton is switched
        // and the choice is persisted to settings afterwards.
        _authService.SetPreferredSite(SiteProfile.For(language));
        Loc.Instance.SetLanguage(language);
        _settings.SetLanguage(language);
        // Any status text was formatted in the old language, so it is cleared rather than left
        // stale.
        StatusMessage = null;
        OnPropertyChanged(nameof(IsEnglish));
        OnPropertyChanged(nameof(IsPersian));
        OnPropertyChanged(nameof(PointsLabel));
        OnPropertyChanged(nameof(PendingSessionSummary));
    }

    public BenchmarkSession? PendingSession
    {
        get => _pendingSession;
        private set
        {
            // Banner visibility, banner text and both banner commands all depend on this value, so
            // they are refreshed only on a real change.
            if (!SetField(ref _pendingSession, value)) return;
            OnPropertyChanged(nameof(HasPendingSession));
            OnPropertyChanged(nameof(PendingSessionSummary));
            ResumeSessionCommand.RaiseCanExecuteChanged();
            DiscardSessionCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasPendingSession => PendingSession is not null;

    public string PendingSessionSummary
    {
        get
        {
            var s = PendingSession;
            // Example: a session with 2 of 5 planned steps completed passes 2 and 5 into the
            // localized template.
            return s is null ? string.Empty : Loc.F("Dashboard.Resume.Body", s.CompletedSteps.Count, s.PlannedSteps.Count);
        }
    }

    public RelayCommand ResumeSessionCommand { get; }
    public RelayCommand DiscardSessionCommand { get; }

    public bool IsPointsExempt
    {
        get => _isPointsExempt;
        private set => SetField(ref _isPointsExempt, value);
    }

    /// <summary>
    /// The last status or failure message, shown in the header.
    /// </summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    /// <summary>
    /// Set when the user presses "start test" while not signed in (or clicks
    /// the sign-in button). Kept in the view-model rather than a new
    /// AppView.Login navigation so the dashboard stays visible underneath and
    /// closing the prompt with X doesn't lose any state.
    /// </summary>
    public bool IsLoginPromptVisible
    {
        get => _isLoginPromptVisible;
        private set => SetField(ref _isLoginPromptVisible, value);
    }

    public string? DeviceGrade
    {
        get => _deviceGrade;
        private set => SetField(ref _deviceGrade, value);
    }

    /// <summary>
    /// Read live from the auth service, so OnSignedInAsync and SignOut raise its change
    /// notification by hand.
    /// </summary>
    public bool IsSignedIn => _authService.IsAuthenticated;

    public LoginViewModel LoginViewModel { get; }
    public ExternalBenchmarksViewModel ExternalBenchmarks { get; }
    public ExternalBenchmarkRunViewModel ExternalBenchmarkRun { get; }
    public StorageBenchmarkViewModel StorageBenchmark { get; }
    public UpdateNoticeViewModel UpdateNotice { get; }

    public AsyncRelayCommand StartStorageTestCommand { get; }
    public RelayCommand StartScreenWasherCommand { get; }
    public AsyncRelayCommand StartTestSuiteCommand { get; }
    public AsyncRelayCommand StartDisplayTestCommand { get; }
    public AsyncRelayCommand StartRamTestCommand { get; }
    public AsyncRelayCommand StartCpuTestCommand { get; }
    public AsyncRelayCommand StartGpuTestCommand { get; }
    public AsyncRelayCommand StartFullPerformanceTestCommand { get; }
    public AsyncRelayCommand StartAudioMicTestCommand { get; }
    public AsyncRelayCommand StartBatteryTestCommand { get; }
    public AsyncRelayCommand StartInputTestCommand { get; }
    public AsyncRelayCommand RefreshPointsCommand { get; }
    public RelayCommand ShowLastResultCommand { get; }
    public AsyncRelayCommand ExportReportPdfCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public RelayCommand GoToDashboardCommand { get; }
    public RelayCommand ShowLoginPromptCommand { get; }

    public AsyncRelayCommand RunExternalFullPerformanceTestCommand { get; }
    public RelayCommand OpenExternalBenchmarkCsvCommand { get; }

    /// <summary>
    /// Only the hardware, auth, settings and optional update-check services are injected; every
    /// other service and child view-model is created here. Events are wired first, and
    /// InitializeAsync runs last without being awaited, because a constructor can't await.
    /// </summary>
    public MainViewModel(
        IHardwareInfoService hardwareInfo,
        IAuthService authService,
        IAppSettingsService settings,
        IUpdateCheckService? updateCheck = null)
    {
        _hardwareInfo = hardwareInfo;
        _authService = authService;
        _settings = settings;
        // The update notice gets the active site through a delegate, so it reads whichever site is
        // active at the moment it calls the delegate, not the one at construction.
        UpdateNotice = new UpdateNoticeViewModel(
            updateCheck ?? new UpdateCheckService(),
            settings,
            () => _authService.ActiveSite);
        _sessionStore = new BenchmarkSessionStore();
        _submissionState = new BenchmarkSubmissionStateService();
        _deviceReportState = new DeviceReportStateService();
        _storageResultStore = new StorageResultStore();
        _benchmarkEngine = new BenchmarkEngine(hardwareInfo);
        _batteryService = new BatteryService();
        // Captured once so sensor callbacks and suite events can be marshalled onto the
        // application's UI dispatcher.
        _dispatcher = Application.Current.Dispatcher;

        // Ticks on the UI dispatcher every five minutes at background priority. Each tick goes
        // through AutoRefreshPointsAsync, which skips the call when signed out, busy or already
        // refreshing.
        _pointsTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = PointsAutoRefreshInterval
        };
        _pointsTimer.Tick += async (_, _) => await AutoRefreshPointsAsync();
        _pointsTimer.Start();

        LoginViewModel = new LoginViewModel(_authService);
        // A successful sign-in refreshes the balance and replays any start that opened the prompt;
        // a dismissal forgets that start.
        LoginViewModel.SignedIn += async (_, _) => await OnSignedInAsync();
        LoginViewModel.Dismissed += (_, _) => DismissLoginPrompt();

        _externalBenchmarkSettingsService = new ExternalBenchmarkSettingsService();
        _externalBenchmarkCsvService = new ExternalBenchmarkCsvService();
        ExternalBenchmarkRun = new ExternalBenchmarkRunViewModel(
            new ExternalBenchmarkService(),
            _externalBenchmarkSettingsService,
            hardwareInfo,
            goToDashboard: () => GoToDashboard(null));
        // The external run view-model raises RunStarted itself, so navigation to its screen
        // happens however the run was begun.
        ExternalBenchmarkRun.RunStarted += (_, _) =>
        {
            CurrentViewModel = ExternalBenchmarkRun;
            CurrentView = AppView.ExternalBenchmarkRun;
        };

        ExternalBenchmarks = new ExternalBenchmarksViewModel(ExternalBenchmarkRun, _externalBenchmarkSettingsService);
        OpenExternalBenchmarkCsvCommand = new RelayCommand(_ => OpenExternalBenchmarkCsv());
        // Disabled while an external run is in progress; the IsRunning change below re-evaluates
        // it.
        RunExternalFullPerformanceTestCommand = new AsyncRelayCommand(RunExternalFullPerformanceTestAsync, () => !ExternalBenchmarkRun.IsRunning);
        ExternalBenchmarkRun.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ExternalBenchmarkRunViewModel.IsRunning))
            {
                RunExternalFullPerformanceTestCommand.RaiseCanExecuteChanged();
            }
        };

        StorageBenchmark = new StorageBenchmarkViewModel(new StorageBenchmarkEngine(), () => GoToDashboard(null));
        StorageBenchmark.RunStarted += (_, _) =>
        {
            CurrentViewModel = StorageBenchmark;
            CurrentView = AppView.StorageBenchmark;
        };
        StartStorageTestCommand = new AsyncRelayCommand(StartStorageTestAsync, () => !StorageBenchmark.IsRunning);
        // A non-null Result is persisted as soon as it appears, so the last storage result
        // survives a restart and is restored just below.
        StorageBenchmark.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(StorageBenchmarkViewModel.IsRunning))
            {
                StartStorageTestCommand.RaiseCanExecuteChanged();
            }
            if (e.PropertyName == nameof(StorageBenchmarkViewModel.Result))
            {
                var result = StorageBenchmark.Result;
                if (result is not null)
                {
                    _storageResultStore.Save(result);
                }
            }
        };
        // Restores the saved storage result at startup, so the result screen and the PDF can
        // include it before any new run.
        var restoredStorageResult = _storageResultStore.Load();
        if (restoredStorageResult is not null)
        {
            StorageBenchmark.RestoreResult(restoredStorageResult);
        }

        // Every test option is reachable from the tile grid while not
        // signed in now (the points check at the "start" moment is what
        // gates it with a login prompt instead — see StartTestSuiteAsync).
        StartTestSuiteCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(null), CanStartTest);
        // Each tile maps to a fixed module plan. The null plan means the full suite, which
        // StartTestSuiteAsync also charges as a full test.
        StartDisplayTestCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(TestPlans.DisplayOnly), CanStartTest);
        StartRamTestCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(TestPlans.RamOnly), CanStartTest);
        StartCpuTestCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(TestPlans.CpuOnly), CanStartTest);
        StartGpuTestCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(TestPlans.GpuOnly), CanStartTest);
        StartFullPerformanceTestCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(TestPlans.Performance), CanStartTest);
        StartAudioMicTestCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(TestPlans.AudioMic), CanStartTest);
        StartBatteryTestCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(TestPlans.BatteryOnly), CanStartTest);
        StartInputTestCommand = new AsyncRelayCommand(() => StartTestSuiteAsync(TestPlans.InputOnly), CanStartTest);

        // "Continue where you left off" banner above the dashboard header
        // buttons. Resuming reuses the same session so the remaining steps
        // finish before the combined result gets shown; discarding folds
        // whatever rounds already completed into the merged report.
        ResumeSessionCommand = new RelayCommand(
            _ => ResumePendingSession(),
            _ => PendingSession is not null && !IsBusy && Specs is not null);
        DiscardSessionCommand = new RelayCommand(
            _ => DiscardPendingSession(),
            _ => PendingSession is not null);
        // Keeps the two formatted strings in step with any language change, including changes not
        // made through SetLanguage.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(PointsLabel));
            OnPropertyChanged(nameof(PendingSessionSummary));
        };

        StartScreenWasherCommand = new RelayCommand(_ => StartScreenWasher());

        // Disabled while signed out; OnSignedInAsync and SignOut re-raise it.
        RefreshPointsCommand = new AsyncRelayCommand(() => RefreshPointsAsync(), () => IsSignedIn);
        ShowLastResultCommand = new RelayCommand(_ => ShowAccumulatedResult(), _ => _accumulatedReport is not null);
        ExportReportPdfCommand = new AsyncRelayCommand(ExportReportPdfAsync, () => Specs is not null && !IsBusy);
        SignOutCommand = new RelayCommand(SignOut);
        ShowLoginPromptCommand = new RelayCommand(_ => IsLoginPromptVisible = true);
        // Enabled only on the result screen. ShowAccumulatedResult and ShowStorageResult re-raise
        // it after navigating.
        GoToDashboardCommand = new RelayCommand(GoToDashboard, _ => CurrentView == AppView.Result);

        // Subscribed before InitializeAsync starts live monitoring, so no early snapshot is
        // missed.
        _hardwareInfo.SensorsUpdated += OnSensorsUpdated;

        // Runs without being awaited. The IsBusy flag it sets first keeps the start commands
        // disabled until it finishes.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Shared by all start tiles. Sign-in is deliberately not part of it; StartTestSuiteAsync
    /// handles that case with the login prompt.
    /// </summary>
    private bool CanStartTest() => !IsBusy && Specs is not null;

    private async Task InitializeAsync()
    {
        IsBusy = true;
        StatusMessage = Loc.T("Main.LoadingSpecs");

        try
        {
            // Specs are gathered on a thread-pool thread so the window stays responsive. The await
            // resumes on the UI thread before Specs is assigned, which also rebuilds the display
            // panels.
            Specs = await Task.Run(() => _hardwareInfo.GetStaticSpecs());
            CurrentView = AppView.Dashboard;
            // Live monitoring starts only after the static specs are available, asking for one
            // snapshot per second.
            _hardwareInfo.StartLiveMonitoring(TimeSpan.FromSeconds(1));

            // Reloads the saved accumulated report, so the device grade and the "show last result"
            // button survive a restart.
            _accumulatedReport = _submissionState.LoadAccumulatedReport();
            if (_accumulatedReport is not null)
            {
                // Drop stored results that can't be combined before grading,
                // and persist the cleaned report if anything was removed.
                if (BenchmarkScoring.DropIncompatibleResults(_accumulatedReport))
                {
                    _submissionState.SaveAccumulatedReport(_accumulatedReport);
                }
                // Graded from the cleaned report, so dropped results never affect the grade.
                DeviceGrade = BenchmarkScoring.ComputeDeviceGrade(_accumulatedReport);
                ShowLastResultCommand.RaiseCanExecuteChanged();
            }

            // Restores the resume banner; a stored session recorded for different specs is cleared
            // instead.
            RefreshPendingSession();
            // Started without awaiting, like the update check below, so startup doesn't wait for
            // either.
            ExternalBenchmarkRun.RecoverPendingGeekbenchResultsAsync();
            // Quiet check for a newer release — the notice card only shows up
            // if there's actually something to tell the user about, so this
            // costs nothing visible when the app is already up to date.
            UpdateNotice.CheckAsync();

            // A sign-in kept from a previous run gets its balance here. This is a non-quiet
            // refresh, so it also triggers the benchmark upload and the device report.
            if (_authService.IsAuthenticated)
            {
                await RefreshPointsAsync();
            }

        }
        finally
        {
            // Runs even if spec loading throws, so the busy flag and status are always reset and
            // the start commands re-evaluated.
            IsBusy = false;
            StatusMessage = null;
            RaiseAllStartCommandsCanExecuteChanged();
        }
    }

    private async Task AutoRefreshPointsAsync()
    {
        // Skipped while signed out, during busy work such as a test start or PDF export, and while
        // another refresh is pending.
        if (!_authService.IsAuthenticated || IsBusy || _isRefreshingPoints)
        {
            return;
        }

        await RefreshPointsAsync(quiet: true);
    }

    /// <summary>
    /// A quiet refresh (from the timer) only updates the balance and exemption flag and leaves the
    /// status line alone. A normal refresh also clears the status on success and shows failures,
    /// then starts the benchmark upload and device report without awaiting them.
    /// </summary>
    private async Task RefreshPointsAsync(bool quiet = false)
    {
        _isRefreshingPoints = true;
        try
        {
            var info = await _authService.GetUserPointsAsync();
            Points = info.Points;
            IsPointsExempt = info.ExemptFromPoints;
            if (!quiet)
            {
                StatusMessage = null;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns straight away, so it shows no message and skips the upload and
            // device report below.
            return;
        }
        catch (Exception)
        {
            // Classify the failure by reading the auth state (which records
            // the real reason) instead of pattern-matching on the exception.
            if (_authService.State == AuthState.Error)
            {
                // An auth error ends the session. The message is set after SignOut because SignOut
                // leaves StatusMessage untouched.
                SignOut(null);
                StatusMessage = Loc.T("Main.SessionExpired");
            }
            else if (!quiet)
            {
                StatusMessage = Loc.T("Main.PointsRefreshFailed");
            }
        }
        finally
        {
            _isRefreshingPoints = false;
        }

        // Timer refreshes stop here, so background ticks never trigger uploads or device reports.
        if (quiet)
        {
            return;
        }

        if (_accumulatedReport is not null)
        {
            // Each of these checks sign-in itself. After the sign-out above, both return without
            // doing anything.
            SubmitAccumulatedBenchmarkIfChangedAsync();
        }

        ReportDeviceIfChangedAsync();
    }

    private async Task ReportDeviceIfChangedAsync()
    {
        if (Specs is null || !_authService.IsAuthenticated)
        {
            return;
        }

        // Reports are tracked per site domain and device profile, so the same device is reported
        // once per site. A device is marked only when the server accepts it, so a failed report is
        // retried on the next non-quiet refresh. SignOut clears this tracking.
        var device = DeviceProfile.FromSpecs(Specs);
        var site = _authService.ActiveSite.Domain;
        if (!device.HasAnything || _deviceReportState.IsAlreadyReported(site, device))
        {
            return;
        }

        if (await _authService.ReportDeviceAsync(device).ConfigureAwait(true))
        {
            _deviceReportState.MarkReported(site, device);
        }
    }

    private void DismissLoginPrompt()
    {
        // Forgetting the owed start means a later sign-in through the header button won't launch a
        // test the user walked away from.
        _pendingStartAfterLogin = false;
        _pendingModulesAfterLogin = null;
        IsLoginPromptVisible = false;
    }

    private async Task OnSignedInAsync()
    {
        IsLoginPromptVisible = false;
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(AccountSiteDomain));
        // Awaited first, so the balance and exemption flag are current before any replayed start
        // deducts points.
        await RefreshPointsAsync();

        RaiseAllStartCommandsCanExecuteChanged();
        RefreshPointsCommand.RaiseCanExecuteChanged();

        // The flags are cleared before the await, so the owed start runs only once even if sign-in
        // fires again during the run.
        if (_pendingStartAfterLogin)
        {
            var modules = _pendingModulesAfterLogin;
            _pendingStartAfterLogin = false;
            _pendingModulesAfterLogin = null;
            await StartTestSuiteAsync(modules);
        }
    }
    /// <summary>
    /// The start and resume commands read IsBusy and Specs but don't observe them. This must
    /// therefore be called after either changes, or the tiles keep a stale enabled state.
    /// </summary>
    private void RaiseAllStartCommandsCanExecuteChanged()
    {
        StartTestSuiteCommand.RaiseCanExecuteChanged();
        StartDisplayTestCommand.RaiseCanExecuteChanged();
        StartRamTestCommand.RaiseCanExecuteChanged();
        StartCpuTestCommand.RaiseCanExecuteChanged();
        StartGpuTestCommand.RaiseCanExecuteChanged();
        StartFullPerformanceTestCommand.RaiseCanExecuteChanged();
        StartAudioMicTestCommand.RaiseCanExecuteChanged();
        StartBatteryTestCommand.RaiseCanExecuteChanged();
        StartInputTestCommand.RaiseCanExecuteChanged();
        ResumeSessionCommand.RaiseCanExecuteChanged();
    }

    private async Task RunExternalFullPerformanceTestAsync()
    {
        // An app counts as missing when its path is empty or the file doesn't exist. Any missing
        // app stops the whole run before anything starts: the panel is expanded and the missing
        // names are listed.
        var missing = ExternalBenchmarks.Apps
            .Where(appVm => string.IsNullOrEmpty(appVm.ExePath) || !File.Exists(appVm.ExePath))
            .ToList();

        if (missing.Count > 0)
        {
            ExternalBenchmarks.IsExpanded = true;
            StatusMessage = Loc.F("Main.ExternalMissing", string.Join(", ", missing.Select(m => m.DisplayName)));
            return;
        }

        StatusMessage = null;

        var appsWithPaths = ExternalBenchmarks.Apps
            .Select(appVm => (appVm.App, appVm.DisplayName, appVm.ExePath))
            .ToList();
        // Runs every configured app in turn and returns their results keyed by app, for the CSV
        // written later.
        var resultsByApp = await ExternalBenchmarkRun.RunFullPerformanceAsync(appsWithPaths);

        // A cancelled external run stops before the paid suite, so no points are charged.
        if (ExternalBenchmarkRun.WasCancelled)
        {
            return;
        }

        // The callback ignores its argument and writes the CSV from _accumulatedReport. By then
        // the report already includes this run, because the result handler subscribed earlier in
        // LaunchSuite merges it synchronously first.
        await StartTestSuiteAsync(TestPlans.Performance, report =>
        {
            _externalBenchmarkCsvService.WriteResults(resultsByApp, _accumulatedReport, StorageBenchmark.Result);
        });
    }

    private void StartScreenWasher()
    {
        var owner = Application.Current.MainWindow;
        var monitors = MonitorEnumerator.GetMonitors();
        // Defaults the picker to the monitor the main window is on.
        var defaultMonitor = MonitorEnumerator.GetMonitorIndexForWindow(owner, monitors);
        var setupVm = new ScreenWasherSetupViewModel(monitors, defaultMonitor);
        var setupWindow = new ScreenWasherSetupWindow(setupVm)
        {
            Owner = owner
        };

        // Cancelling or closing the setup dialog starts nothing.
        if (setupWindow.ShowDialog() != true)
        {
            return;
        }

        var options = setupVm.ToOptions();
        // The saved index is clamped into range; for example, index 3 with two monitors picks
        // index 1.
        var targetMonitor = monitors[Math.Clamp(options.MonitorIndex, 0, monitors.Count - 1)];
        var vm = new ScreenWasherViewModel(options);
        var window = new ScreenWasherWindow(vm, targetMonitor)
        {
            Owner = owner
        };
        // Shown modeless, so the main window stays usable while the washer runs.
        window.Show();
        window.Activate();
    }

    private void OpenExternalBenchmarkCsv()
    {
        const string csvFileName = "apps benchmarks.csv";
        // The CSV is looked up in the Assets folder under the application's base directory.
        var csvPath = Path.Combine(AppContext.BaseDirectory, "Assets", csvFileName);

        if (!File.Exists(csvPath))
        {
            StatusMessage = Loc.T("Main.CsvMissing");
            return;
        }

        try
        {
            // With shell execute the file opens in whatever program is associated with .csv.
            // Failures are reported in the status line, not thrown.
            Process.Start(new ProcessStartInfo(csvPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.F("Main.CsvOpenFailed", ex.Message);
        }
    }

    private async Task StartStorageTestAsync()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.T("Main.SsdPickFolder")
        };

        // Cancelling the folder picker starts nothing.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Awaited, so the result below belongs to this run.
        await StorageBenchmark.RunAsync(dialog.FolderName);

        // Fold the drive-health reading into this device's combined grade/result too.
        var driveHealth = StorageBenchmark.Result?.DriveHealth;
        if (driveHealth is not null)
        {
            // Only drive health is merged, wrapped in a report that carries the current specs, so
            // it is graded and persisted with everything else.
            MergeIntoAccumulated(new FinalBenchmarkReport { Specs = Specs!, DriveHealth = driveHealth });
        }
    }

    private void OnSensorsUpdated(object? sender, SensorSnapshot snapshot)
    {
        // BeginInvoke queues the update on the UI dispatcher without blocking whichever thread
        // raised the event.
        _dispatcher.BeginInvoke(() =>
        {
            Telemetry = snapshot;
            AppendHistorySample(CpuLoadHistory, snapshot.CpuLoadPercent);
            AppendHistorySample(GpuLoadHistory, snapshot.GpuLoadPercent);
            AppendHistorySample(RamLoadHistory, snapshot.RamLoadPercent);
        });
    }

    public ObservableCollection<double> CpuLoadHistory { get; } = new();
    public ObservableCollection<double> GpuLoadHistory { get; } = new();
    public ObservableCollection<double> RamLoadHistory { get; } = new();

    /// <summary>
    /// Example: with 90 samples held, adding one makes 91, and the oldest at index 0 is removed.
    /// </summary>
    private static void AppendHistorySample(ObservableCollection<double> history, double value)
    {
        history.Add(value);
        if (history.Count > MaxHistorySamples)
        {
            history.RemoveAt(0);
        }
    }

    /// <summary>
    /// Offered choices for the performance run length, in minutes.
    /// </summary>
    public IReadOnlyList<int> PerformanceDurationOptionsMinutes { get; } = new[] { 3, 5, 10, 15, 20, 25, 30 };

    public int SelectedPerformanceDurationMinutes
    {
        get => _selectedPerformanceDurationMinutes;
        set => SetField(ref _selectedPerformanceDurationMinutes, value);
    }

    /// <summary>
    /// Entry point for every paid test: it checks specs and sign-in, charges points, replaces any
    /// leftover session and launches the suite. A null modules argument means the full plan at the
    /// full-test price.
    /// </summary>
    private async Task StartTestSuiteAsync(IEnumerable<TestModule>? modules, Action<FinalBenchmarkReport>? onCompleted = null)
    {
        if (Specs is null)
        {
            return;
        }

        // No login gate on the buttons themselves — the check is deferred
        // until the user actually commits to test something (remembered so
        // it can resume once the prompt is closed via sign-in rather than
        // just dismissed).
        if (!_authService.IsAuthenticated)
        {
            // Only the modules are remembered; OnSignedInAsync replays the start with them.
            _pendingStartAfterLogin = true;
            _pendingModulesAfterLogin = modules;
            IsLoginPromptVisible = true;
            return;
        }

        // The full-test flag decides the price the server deducts and is stored in the session.
        var isFullTest = modules is null;
        IsBusy = true;
        StatusMessage = Loc.T("Main.CheckingPoints");
        RaiseAllStartCommandsCanExecuteChanged();

        try
        {
            // When the deduction fails, the server's message is shown and nothing starts.
            var deduction = await _authService.DeductPointsForTestAsync(isFullTest);
            if (!deduction.Success)
            {
                StatusMessage = deduction.Message;
                return;
            }

            // Uses the balance returned with the deduction instead of a separate refresh.
            Points = deduction.RemainingPoints;

            // Starting a new session replaces (and discards) any leftover
            // pending session rather than stacking them.
            if (PendingSession is not null)
            {
                // Discarding merges the old session's completed steps into the accumulated report
                // before the new session overwrites it in the store.
                DiscardPendingSession();
            }

            // The new session is saved before launch, so the store holds it for the resume banner
            // if the suite doesn't finish.
            var session = BenchmarkSession.Start(
                Specs,
                modules ?? TestPlans.Full,
                isFullTest);
            _sessionStore.Save(session);

            LaunchSuite(session, onCompleted);
        }
        catch (OperationCanceledException)
        {
            // A cancelled deduction clears the "checking points" message without reporting an
            // error.
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.F("Main.StartFailed", ex.Message);
        }
        finally
        {
            IsBusy = false;
            RaiseAllStartCommandsCanExecuteChanged();
        }
    }

    /// <summary>
    /// Shared by fresh starts and resumes, so it charges nothing itself. It builds the suite
    /// view-model, hooks completion and cancellation, and navigates to the suite screen.
    /// </summary>
    private void LaunchSuite(BenchmarkSession session, Action<FinalBenchmarkReport>? onCompleted = null)
    {
        if (Specs is null)
        {
            return;
        }

        // The paid test type recorded in the session marks a full test.
        var isFullTest = session.PaidTestType == "full";
        // Set equality ignores order and duplicates, so a session planning exactly the performance
        // modules in any order counts as a performance test.
        var isPerformanceTest = new HashSet<TestModule>(session.PlannedModules)
            .SetEquals(TestPlans.Performance);

        var testSuiteVm = new TestSuiteViewModel(
            Specs,
            _hardwareInfo,
            _benchmarkEngine,
            _batteryService,
            session,
            _sessionStore,
            TimeSpan.FromMinutes(SelectedPerformanceDurationMinutes));

        // Completion handlers run in subscription order. This one hides the banner and merges and
        // shows the result first, so the upload and callback handlers below see the updated
        // accumulated report.
        testSuiteVm.Completed += (_, report) =>
        {
            _dispatcher.Invoke(() =>
            {
                PendingSession = null;
            });
            ShowResult(report);
        };

        // Only full and performance suites trigger an upload here. Other runs are still merged and
        // can be uploaded on the next non-quiet points refresh.
        if (isFullTest || isPerformanceTest)
        {
            testSuiteVm.Completed += (_, _) => SubmitAccumulatedBenchmarkIfChangedAsync();
        }

        if (onCompleted is not null)
        {
            testSuiteVm.Completed += (_, report) => onCompleted(report);
        }

        // Cancelled doesn't throw everything away: fold what already
        // finished into the accumulated report (the same one the result
        // screen and PDF read), go back to the dashboard and reload the
        // resumable session for the banner.
        testSuiteVm.Cancelled += (_, _) =>
        {
            _dispatcher.Invoke(() =>
            {
                if (testSuiteVm.HasCompletedSteps)
                {
                    MergeIntoAccumulated(testSuiteVm.BuildPartialReport());
                }

                GoToDashboard(null);
                RefreshPendingSession();
            });
        };

        // The banner is hidden while a suite runs; the Cancelled handler reloads the session
        // afterwards.
        PendingSession = null;
        CurrentViewModel = testSuiteVm;
        CurrentView = AppView.TestSuite;
    }

    private void RefreshPendingSession()
    {
        var resumable = _sessionStore.LoadResumable();
        // A session recorded for different hardware is cleared from the store. While Specs is
        // still null the session is kept unchecked.
        if (resumable is not null && Specs is not null && !resumable.DeviceInfo.Matches(Specs))
        {
            _sessionStore.Clear();
            resumable = null;
        }

        PendingSession = resumable;
    }

    /// <summary>
    /// Resuming charges no points; it reuses the saved session, so only the remaining steps run.
    /// </summary>
    private void ResumePendingSession()
    {
        var session = PendingSession;
        if (session is null || Specs is null)
        {
            return;
        }

        StatusMessage = null;
        LaunchSuite(session);
    }

    /// <summary>
    /// "Discard and start fresh": whatever rounds the abandoned session had
    /// already completed were already paid for, so they still get folded
    /// into the shared report before the session itself is cleared.
    /// </summary>
    private void DiscardPendingSession()
    {
        var session = PendingSession;
        // A session with no completed steps contributes nothing to the report.
        if (session is not null && session.CompletedSteps.Count > 0)
        {
            MergeIntoAccumulated(session.Results);
        }

        // The store is cleared in every case, so the banner won't come back after a restart.
        _sessionStore.Clear();
        PendingSession = null;
    }

    /// <summary>
    /// Folds a freshly completed or cancelled report into the ongoing total
    /// (so later grade/PDF show the whole device, not just the last click),
    /// recomputes the device grade and persists the result.
    /// </summary>
    private void MergeIntoAccumulated(FinalBenchmarkReport report)
    {
        // Safety net: never accumulate results the scoring can't combine.
        BenchmarkScoring.DropIncompatibleResults(report);

        // On the first merge Merge receives null as the existing total. The grade and the saved
        // copy are updated together, so a restart shows the same grade.
        _accumulatedReport = BenchmarkScoring.Merge(_accumulatedReport, report);
        DeviceGrade = BenchmarkScoring.ComputeDeviceGrade(_accumulatedReport);
        _submissionState.SaveAccumulatedReport(_accumulatedReport);
        ShowLastResultCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Uploads the accumulated report's runs to the active site. It needs a report with a CPU or
    /// GPU result and a signed-in user. Run IDs already accepted for this site go to the builder, a
    /// null payload means there is nothing to send, and any exception is swallowed.
    /// </summary>
    private async Task SubmitAccumulatedBenchmarkIfChangedAsync()
    {
        var report = _accumulatedReport;
        if (report is null)
        {
            return;
        }

        if (report.CpuResult is null && report.GpuResult is null)
        {
            return;
        }

        if (!_authService.IsAuthenticated)
        {
            return;
        }

        var grade = BenchmarkScoring.ComputeDeviceGrade(report);
        var site = _authService.ActiveSite.Domain;
        // An empty string is sent when the assembly has no version.
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

        try
        {
            // Reading the form factor runs on a thread-pool thread.
            var formFactor = await Task.Run(() => BenchmarkUploadBuilder.FormFactor);
            // The per-site record of uploaded run IDs is handed to the builder along with the
            // report and grade.
            var payload = BenchmarkUploadBuilder.Build(report, grade, appVersion, _submissionState.LoadUploadedRunIds(site), formFactor);
            if (payload is null)
            {
                return;
            }

            // Sends the payload together with a legacy-format build of the same report.
            var outcome = await _authService.SubmitBenchmarkRunsAsync(
                payload,
                BenchmarkUploadBuilder.BuildLegacy(report, grade));

            if (outcome.AcceptedRunIds.Count > 0)
            {
                // Only accepted IDs are recorded, so rejected runs stay eligible for the next
                // attempt.
                _submissionState.MarkRunsUploaded(site, outcome.AcceptedRunIds);
            }

            // Keeps the first non-null comparison among the returned results, or null when there
            // is none.
            LastBenchmarkComparison = outcome.Results.Select(r => r.Comparison).FirstOrDefault(c => c is not null);
        }
        catch (Exception)
        {
            // Silent — this is a normal outcome (offline / unregistered /
            // old server), not something the user asked to see a progress
            // or error UI for.
        }
    }

    public BenchmarkComparison? LastBenchmarkComparison { get; private set; }

    /// <summary>
    /// Invoke blocks the caller until the merge and navigation finish on the UI thread. The
    /// completion handlers subscribed later rely on that ordering.
    /// </summary>
    private void ShowResult(FinalBenchmarkReport report)
    {
        _dispatcher.Invoke(() =>
        {
            MergeIntoAccumulated(report);
            ShowAccumulatedResult();
        });
    }

    /// <summary>
    /// The result screen always shows the accumulated report, not just the last run. The storage
    /// button is enabled only once a storage result exists.
    /// </summary>
    private void ShowAccumulatedResult()
    {
        if (_accumulatedReport is null)
        {
            return;
        }

        var goBack = new RelayCommand(GoToDashboard);
        var resultVm = new ResultViewModel(
            _accumulatedReport,
            goBack,
            BuildExternalResultsSummary(),
            StorageBenchmark.Result,
            new RelayCommand(_ => ShowStorageResult(), _ => StorageBenchmark.Result is not null));
        CurrentViewModel = resultVm;
        CurrentView = AppView.Result;
        GoToDashboardCommand.RaiseCanExecuteChanged();
    }

    private void ShowStorageResult()
    {
        // The storage screen can't be opened from the result view while a storage run is in
        // progress.
        if (StorageBenchmark.Result is null || StorageBenchmark.IsRunning)
        {
            return;
        }

        CurrentViewModel = StorageBenchmark;
        CurrentView = AppView.StorageBenchmark;
        GoToDashboardCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Gathers everything the PDF composer reads. External entries appear only for apps with a
    /// saved last result, carrying their primary flag, and the site domain follows the UI language
    /// rather than the signed-in account. Specs is assumed loaded; ExportReportPdfAsync checks it.
    /// </summary>
    internal DeviceReportData BuildReportData()
    {
        var extras = new[]
        {
            (App: ExternalBenchmarkApp.Geekbench7, Name: "Geekbench 7", IsPrimary: true),
            (App: ExternalBenchmarkApp.Cinebench2024, Name: "Cinebench 2024", IsPrimary: false),
            (App: ExternalBenchmarkApp.Cinebench2026, Name: "Cinebench 2026", IsPrimary: true)
        };

        return new DeviceReportData
        {
            Specs = Specs!,
            Report = _accumulatedReport,
            Storage = StorageBenchmark.Result,
            External = extras
                .Where(a => _externalBenchmarkSettingsService.Get(a.App).LastResult is not null)
                .Select(a => new ExternalReportEntry(a.Name, _externalBenchmarkSettingsService.Get(a.App).LastResult!, a.IsPrimary))
                .ToList(),
            Displays = Specs?.Displays ?? new List<DisplayPanelInfo>(),
            AppVersion = UpdateNotice.AppVersion,
            CreatedLocal = DateTime.Now,
            SiteDomain = SiteProfile.For(Loc.Instance.Language).Domain
        };
    }

    private async Task ExportReportPdfAsync()
    {
        if (Specs is null)
        {
            return;
        }

        // Any character that isn't a letter, digit, dash or dot becomes a dash, and edge dashes
        // are trimmed. For example, "Acme" and "Book Pro 14" give "Acme-Book-Pro-14"; blank
        // manufacturer and model give an empty name, and that segment is left out.
        var safeName = new string(
            (Specs.Manufacturer + " " + Specs.Model).Trim()
                .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '-')
                .ToArray())
            .Trim('-');
        // The suggested file name ends with a local timestamp in year-month-day-hourminute form,
        // and the dialog opens in the user's Documents folder.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.T("Pdf.SaveTitle"),
            Filter = Loc.T("Pdf.Filter"),
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = $"Weldavan-Report-{(safeName.Length > 0 ? safeName + "-" : string.Empty)}{DateTime.Now:yyyy-MM-dd-HHmm}.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Cancelling the save dialog leaves everything unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var path = dialog.FileName;

        // The start commands depend on IsBusy, so they are re-evaluated right after it is set.
        IsBusy = true;
        StatusMessage = Loc.T("Pdf.Making");
        RaiseAllStartCommandsCanExecuteChanged();

        var temp = path + ".tmp";
        try
        {
            // Yield once first so the "making PDF" message can paint before
            // the CPU-bound composition starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            await using (var stream = File.Create(temp))
            {
                ReportPdfComposer.WritePdf(BuildReportData(), stream);
            }
            // Write to a temp file first and move it to the final name at
            // the very end, so a failed export never leaves a partial PDF.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            // Deleting the temp file is best-effort and ignores I/O errors. Only the exception
            // types listed above are handled here; busy state is reset and a warning dialog is
            // shown.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
            IsBusy = false;
            StatusMessage = null;
            RaiseAllStartCommandsCanExecuteChanged();
            MessageBox.Show(Loc.F("Pdf.Failed", ex.Message), Loc.T("Pdf.FailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // On the success path the busy flag is cleared and the saved path is shown before a viewer
        // is launched.
        IsBusy = false;
        RaiseAllStartCommandsCanExecuteChanged();
        StatusMessage = Loc.F("Pdf.Saved", path);
        // Best-effort, non-critical: the file already exists at this point
        // whether or not a viewer opens — a missing .pdf handler (Win32Exception)
        // or a shell refusal (InvalidOperationException) shouldn't turn a
        // successful export into a reported failure.
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Builds one row for each external app that has a saved result, in a fixed order. Apps without
    /// a result are skipped, so the list can be empty.
    /// </summary>
    private IReadOnlyList<ExternalBenchmarkSummaryRow> BuildExternalResultsSummary()
    {
        var apps = new[]
        {
            (App: ExternalBenchmarkApp.Geekbench7, Name: "Geekbench 7"),
            (App: ExternalBenchmarkApp.Cinebench2024, Name: "Cinebench 2024"),
            (App: ExternalBenchmarkApp.Cinebench2026, Name: "Cinebench 2026")
        };

        var rows = new List<ExternalBenchmarkSummaryRow>();
        foreach (var (app, name) in apps)
        {
            var result = _externalBenchmarkSettingsService.Get(app).LastResult;
            if (result is null)
            {
                continue;
            }

            rows.Add(new ExternalBenchmarkSummaryRow
            {
                DisplayName = name,
                SingleCoreScore = result.SingleCoreScore,
                MultiCoreScore = result.MultiCoreScore,
                GpuScore = result.GpuScore
            });
        }

        return rows;
    }

    /// <summary>
    /// The parameter is ignored; the signature only matches RelayCommand. Clearing CurrentViewModel
    /// lets the dashboard show.
    /// </summary>
    private void GoToDashboard(object? parameter)
    {
        CurrentViewModel = null;
        CurrentView = AppView.Dashboard;
    }

    /// <summary>
    /// Ends the current session and drops back to the signed-out state —
    /// used by the sign-out button and when refreshing points fails with an
    /// authentication error.
    /// </summary>
    private void SignOut(object? parameter)
    {
        // The device-report tracking is cleared so the next sign-in reports the device again. The
        // balance is zeroed, while the accumulated report and the status text are kept.
        _authService.SignOut();
        _deviceReportState.Clear();
        Points = 0;
        IsPointsExempt = false;
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(AccountSiteDomain));
        RefreshPointsCommand.RaiseCanExecuteChanged();
    }
}
