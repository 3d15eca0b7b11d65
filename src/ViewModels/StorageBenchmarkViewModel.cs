/*
 * Runs one storage benchmark through an injected engine and exposes its live state and final
 * outcome for binding. RunAsync clears the previous chart, error and result and raises RunStarted.
 * It then awaits the engine while progress reports update the phase, fraction, throughput, rolling
 * history and chart ceiling. An engine exception becomes a failed result plus a stored failure
 * category and message. In every case drive health is read afterwards and the view switches to
 * results. RestoreResult shows an earlier result without measuring and is ignored while a run is
 * in progress.
 */
using System.Collections.ObjectModel;
using System.Windows;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels;

public class StorageBenchmarkViewModel : ViewModelBase
{
    /// <summary>Oldest sample drops off past this so the chart follows the run instead of squeezing it.</summary>
    private const int MaxHistorySamples = 120;
    /// <summary>
    /// The chart ceiling each run starts from, compared against the throughput samples.
    /// </summary>
    private const double InitialChartMaximum = 1000;

    private readonly IStorageBenchmarkEngine _engine;
    private readonly IDriveHealthService _driveHealth;
    private double _chartMaximum = InitialChartMaximum;
    private bool _isRunning;
    private bool _isShowingResults;
    private string? _targetFolder;
    private string? _currentPhase;
    private double? _progressFraction;
    private double _currentThroughputMBps;
    private StorageBenchmarkResult? _result;
    /// <summary>
    /// A null _failure together with a non-null _failureDetail means an uncategorised error.
    /// </summary>
    private StorageBenchmarkFailure? _failure;
    private string? _failureDetail;

    public ObservableCollection<double> ThroughputHistory { get; } = [];

    public StorageBenchmarkViewModel(IStorageBenchmarkEngine engine, Action goToDashboard, IDriveHealthService? driveHealth = null)
    {
        _engine = engine;
        // Falls back to a concrete DriveHealthService when none is injected.
        _driveHealth = driveHealth ?? new DriveHealthService();
        BackToDashboardCommand = new RelayCommand(_ => goToDashboard());

        // Re-translate if the language changes while the result is on screen.
        WeakEventManager<Loc, EventArgs>.AddHandler(Loc.Instance, nameof(Loc.LanguageChanged), (_, _) =>
        {
            // The weak subscription keeps the long-lived Loc instance from holding this view model
            // alive. Both computed texts are re-announced so their localized strings are rebuilt.
            OnPropertyChanged(nameof(DriveHealthRows));
            OnPropertyChanged(nameof(ErrorMessage));
        });
    }

    /// <summary>
    /// Raised the moment a run starts, before anything is measured.
    /// </summary>
    public event EventHandler? RunStarted;

    #region Bindable state

    /// <summary>True while a benchmark is running, so re-entry and navigation can be guarded.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        private set => SetField(ref _isRunning, value);
    }

    /// <summary>True once there is a result or error to show, false while the run view is up.</summary>
    public bool IsShowingResults
    {
        get => _isShowingResults;
        private set => SetField(ref _isShowingResults, value);
    }

    public string? TargetFolder
    {
        get => _targetFolder;
        private set => SetField(ref _targetFolder, value);
    }

    /// <summary>Human-readable name of the phase being measured right now, e.g. "Random Write (4K, QD32)".</summary>
    public string? CurrentPhase
    {
        get => _currentPhase;
        private set => SetField(ref _currentPhase, value);
    }

    /// <summary>0..1 across the whole benchmark, or null when the total time is unknown so the UI can go indeterminate.</summary>
    public double? ProgressFraction
    {
        get => _progressFraction;
        private set => SetField(ref _progressFraction, value);
    }

    /// <summary>Throughput of the latest progress sample.</summary>
    public double CurrentThroughputMBps
    {
        get => _currentThroughputMBps;
        private set => SetField(ref _currentThroughputMBps, value);
    }

    /// <summary>
    /// Top of the chart's vertical axis. Climbs as faster samples arrive during <see cref="RunAsync"/>
    /// and is reset at the start of each run.
    /// </summary>
    public double ChartMaximum
    {
        get => _chartMaximum;
        private set => SetField(ref _chartMaximum, value);
    }

    public StorageBenchmarkResult? Result
    {
        get => _result;
        private set
        {
            if (!SetField(ref _result, value))
                return;
            OnPropertyChanged(nameof(DriveHealthRows));
            OnPropertyChanged(nameof(HasDriveHealth));
        }
    }

    /// <summary>The drives under the benchmark target, built from the result's drive-health report.</summary>
    public IReadOnlyList<DriveHealthRow> DriveHealthRows => DriveHealthRow.From(Result?.DriveHealth);

    /// <summary>Whether the drive-health card has anything to show.</summary>
    public bool HasDriveHealth => Result?.DriveHealth?.Drives is { Count: > 0 };

    /// <summary>
    /// Keyed on the raw message rather than the category, so categorised and uncategorised failures
    /// both count.
    /// </summary>
    public bool HasError => _failureDetail is not null;

    /// <summary>
    /// Error text shown to the user. Known failure categories get their own sentence (see <see cref="StorageBenchmarkFailure"/>);
    /// anything else falls back to the raw message.
    /// </summary>
    public string? ErrorMessage => _failureDetail is null ? null
        : _failure switch
        {
            StorageBenchmarkFailure.NotEnoughSpace => Loc.T("Ssd.Error.NotEnoughSpace"),
            StorageBenchmarkFailure.AccessDenied => Loc.T("Ssd.Error.AccessDenied"),
            StorageBenchmarkFailure.WriteProtected => Loc.T("Ssd.Error.WriteProtected"),
            StorageBenchmarkFailure.DirectIoUnsupported => Loc.T("Ssd.Error.DirectIoUnsupported"),
            StorageBenchmarkFailure.TargetUnavailable => Loc.T("Ssd.Error.TargetUnavailable"),
            _ => Loc.F("Ssd.Error", _failureDetail)
        };

    /// <summary>The raw message of a categorised failure, for the details section. Null otherwise.</summary>
    public string? ErrorDetail => _failure is not null ? _failureDetail : null;

    /// <summary>
    /// Every place that sets or clears an error goes through here, so the three dependent
    /// properties refresh together.
    /// </summary>
    private void SetFailure(StorageBenchmarkFailure? failure, string? detail)
    {
        _failure = failure;
        _failureDetail = detail;
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(ErrorDetail));
    }

    #endregion

    #region Commands

    public RelayCommand BackToDashboardCommand { get; }

    #endregion

    /// <summary>
    /// Shows <paramref name="result"/> without measuring again, for restoring the last finished result
    /// when the user re-enters Storage Benchmark.
    /// </summary>
    public void RestoreResult(StorageBenchmarkResult result)
    {
        // Ignored during a run, so a restore cannot replace the state of the measurement in
        // progress.
        if (IsRunning)
            return;
        // Clears any earlier error before the restored result is shown.
        SetFailure(null, null);
        Result = result;
        TargetFolder = result.TargetFolder;
        IsShowingResults = true;
    }

    /// <summary>
    /// Runs the SSD benchmark against <paramref name="targetFolder"/>. <c>await</c> ensures the
    /// engine's I/O work happens off the UI thread, so the window stays responsive during the run.
    /// </summary>
    public async Task RunAsync(string targetFolder)
    {
        TargetFolder = targetFolder;
        // Everything left from the previous run is cleared before RunStarted is raised, so
        // listeners see a blank run view.
        ThroughputHistory.Clear();
        ChartMaximum = InitialChartMaximum;
        CurrentPhase = null;
        ProgressFraction = null;
        CurrentThroughputMBps = 0;
        SetFailure(null, null);
        Result = null;
        IsShowingResults = false;
        IsRunning = true;
        RunStarted?.Invoke(this, EventArgs.Empty);

        // Progress<T> captures the synchronization context where it is created. When RunAsync
        // starts on the UI thread, these callbacks run there and can update the
        // ObservableCollection and the bound properties.
        var progress = new Progress<StorageBenchmarkProgress>(p =>
        {
            CurrentPhase = p.CurrentPhase;
            // Example: 30 s of a 60 s total gives 0.5; a total of 0 gives null.
            ProgressFraction = p.TotalDurationSeconds > 0
                ? Math.Clamp(p.ElapsedSeconds / p.TotalDurationSeconds, 0, 1)
                : null;
            CurrentThroughputMBps = p.CurrentThroughputMBps;
            // After the sample joins the rolling chart, the ceiling check runs. A 1800 MB/s sample
            // gives 2070, which is above the initial 1000, so the ceiling becomes ceil(2070 / 500)
            // * 500 = 2500. A later 2000 MB/s sample gives 2300 and leaves it there.
            AppendHistory(ThroughputHistory, p.CurrentThroughputMBps);

            // Float the ceiling just above a faster sample, rounded up to a tidy step and only ever raised,
            // so the axis does not flicker as throughput wobbles.
            if (p.CurrentThroughputMBps * 1.15 > ChartMaximum)
                ChartMaximum = Math.Ceiling(p.CurrentThroughputMBps * 1.15 / 500) * 500;
        });

        StorageBenchmarkResult result;
        try
        {
            // Passing CancellationToken.None means the run cannot be cancelled from here.
            result = await _engine.RunAsync(targetFolder, progress, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // StorageBenchmarkException carries a category the UI turns into a localized sentence; anything else falls
            // through to the raw message.
            result = new StorageBenchmarkResult { TargetFolder = targetFolder, Passed = false };
            // Reason is null for any other exception type. ErrorMessage then falls back to the raw
            // message, and ErrorDetail stays null.
            SetFailure((ex as StorageBenchmarkException)?.Reason, ex.Message);
        }

        // There is no catch here: ReadDriveHealthAsync handles its own errors, and the finally
        // resets the running flags whatever happens.
        try
        {
            // Read after the measurement, not alongside it, so the slow drive queries stay out of the timed phases.
            result.DriveHealth = await ReadDriveHealthAsync();
            // Result is assigned only after drive health is attached, so DriveHealthRows and
            // HasDriveHealth are announced with the report already in place.
            Result = result;
        }
        finally
        {
            IsRunning = false;
            // Results are shown after success and failure alike; HasError tells the two apart.
            IsShowingResults = true;
        }
    }

    /// <summary>Off the UI thread, because the query behind it can be slow. Null when no drive was found.</summary>
    private async Task<DriveHealthReport?> ReadDriveHealthAsync()
    {
        try
        {
            // Check runs on a thread-pool thread, and the await resumes on the caller's context.
            var report = await Task.Run(_driveHealth.Check);
            // A report with zero drives counts as none, which keeps HasDriveHealth false.
            return report.Drives.Count > 0 ? report : null;
        }
        catch (Exception)
        {
            // A failure here must not discard the measured result.
            return null;
        }
    }

    private static void AppendHistory(ObservableCollection<double> history, double value)
    {
        // Example: the 121st sample raises the count to 121 and the first sample is dropped, so
        // the chart keeps the latest 120.
        history.Add(value);
        if (history.Count > MaxHistorySamples)
            history.RemoveAt(0);
    }
}
