/*
 * Runs external CPU and GPU benchmark tests for the UI and publishes live state through bindable
 * properties, six sensor history collections and a results table. Each public run method follows
 * the same pattern: BeginRun resets state and starts sensor polling, one or more steps go through
 * RunOneStepAsync, and EndRun in a finally block stops polling and switches to the results view.
 * Each step writes its scores into a shared result object, saves it to settings, raises
 * ScoreUpdated and updates its row. Pressing Stop cancels the run's token source, and every loop
 * checks that token between steps. Geekbench pages that could not be read are stored as pending
 * entries and retried later by RecoverPendingGeekbenchResultsAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;
using GallaVia.Views;

namespace GallaVia.ViewModels;

/// <summary>
/// Drives the "Run" flow: picking an app/test, running it with live progress and sensor readouts,
/// and showing the accumulated results at the end.
/// </summary>
public class ExternalBenchmarkRunViewModel : ViewModelBase
{
    /// <summary>
    /// With MaxHistorySamples this gives each sensor graph a window of 180 × 0.5 s = 90 seconds.
    /// </summary>
    private const int SensorPollIntervalMs = 500;
    private const int MaxHistorySamples = 180;

    private readonly IExternalBenchmarkService _service;
    private readonly IExternalBenchmarkSettingsService _settingsService;
    private readonly IHardwareInfoService _hardwareInfo;
    /// <summary>
    /// Takes the step label and the error details and returns true to retry the step, false to skip
    /// it. It is called synchronously, so the step waits until the user answers.
    /// </summary>
    private readonly Func<string, string, bool> _askRetry;
    /// <summary>
    /// Polling has its own source, separate from _runCts, so it can be stopped in EndRun no matter
    /// how the run ended.
    /// </summary>
    private CancellationTokenSource? _sensorCts;
    /// <summary>
    /// Non-null only between BeginRun and EndRun. Every check uses ?. so that code running outside
    /// a run sees no cancellation.
    /// </summary>
    private CancellationTokenSource? _runCts;

    private bool _isRunning;
    private bool _isShowingResults;
    private string? _currentStepLabel;
    private string? _statusMessage;
    private double? _progressFraction;
    private string? _stepCounterText;

    public ExternalBenchmarkRunViewModel(
        IExternalBenchmarkService service,
        IExternalBenchmarkSettingsService settingsService,
        IHardwareInfoService hardwareInfo,
        Action goToDashboard,
        Func<string, string, bool>? askRetry = null)
    {
        _service = service;
        _settingsService = settingsService;
        _hardwareInfo = hardwareInfo;
        // Tests can pass their own callback here. Otherwise a modal retry-or-skip window owned by
        // the main window is shown.
        _askRetry = askRetry ?? AskRetryInWindow;
        BackToDashboardCommand = new RelayCommand(_ => goToDashboard());
        // Stop is enabled only while IsRunning. BeginRun and EndRun raise RaiseCanExecuteChanged
        // so the button state follows that flag.
        StopCommand = new RelayCommand(_ =>
        {
            WasCancelled = true; // a deliberate cancel
            _runCts?.Cancel();
        }, _ => IsRunning);
    }

    public ObservableCollection<double> CpuLoadHistory { get; } = new();
    public ObservableCollection<double> CpuTemperatureHistory { get; } = new();
    public ObservableCollection<double> CpuPowerHistory { get; } = new();
    public ObservableCollection<double> GpuLoadHistory { get; } = new();
    public ObservableCollection<double> GpuTemperatureHistory { get; } = new();
    public ObservableCollection<double> GpuPowerHistory { get; } = new();

    public ObservableCollection<ExternalRunResultRow> Results { get; } = new();

    /// <summary>
    /// Cleared at the start of each new run and set only by the Stop button (a deliberate cancel), so a
    /// deliberate cancel can be told apart from other ways a run ends.
    /// </summary>
    public bool WasCancelled { get; private set; }

    public event EventHandler? RunStarted;
    public event EventHandler<(ExternalBenchmarkApp App, ExternalBenchmarkResult Result)>? ScoreUpdated;

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetField(ref _isRunning, value);
    }

    /// <summary>True once a run has completed (or been cancelled), to show the results view.</summary>
    public bool IsShowingResults
    {
        get => _isShowingResults;
        private set => SetField(ref _isShowingResults, value);
    }

    public string? CurrentStepLabel
    {
        get => _currentStepLabel;
        private set => SetField(ref _currentStepLabel, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public double? ProgressFraction
    {
        get => _progressFraction;
        private set => SetField(ref _progressFraction, value);
    }

    /// <summary>Step counter while a multi-step run is in progress; null otherwise (a single-test run has no counter).</summary>
    public string? StepCounterText
    {
        get => _stepCounterText;
        private set => SetField(ref _stepCounterText, value);
    }

    public RelayCommand BackToDashboardCommand { get; }
    public RelayCommand StopCommand { get; }

    /// <summary>
    /// Re-reads every Geekbench result page that an earlier run saved to settings as a
    /// <see cref="PendingGeekbenchResult"/> and folds its scores into the saved result. A page the service still
    /// can't read simply stays pending and gets retried the next time.
    /// </summary>
    public async Task RecoverPendingGeekbenchResultsAsync()
    {
        // ToList takes a copy, so RemovePendingResult can change the stored list while this loop
        // is still running.
        var pending = _settingsService.Get(ExternalBenchmarkApp.Geekbench7).PendingResults.ToList();
        if (pending.Count == 0)
        {
            return;
        }

        foreach (var item in pending)
        {
            // Checked before each item because a run may have started while the previous read was
            // being awaited.
            if (IsRunning)
            {
                return; // never interleave a status-line change with a live run
            }

            ExternalBenchmarkResult? fetched;
            try
            {
                // Uses CancellationToken.None, so Stop does not interrupt recovery. The IsRunning
                // check above only prevents a new item from starting.
                fetched = await _service.TryReadPendingGeekbenchAsync(item, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception)
            {
                continue; // stays pending — will be retried later
            }

            // null with no exception = the page still isn't readable; just try again next time.
            if (fetched is not null)
            {
                var existing = _settingsService.Get(ExternalBenchmarkApp.Geekbench7).LastResult ?? new ExternalBenchmarkResult();

                // Only fold this in when nothing has happened since the upload began — otherwise the freshest
                // value is already the one in settings and must not be overwritten by an older/empty one.
                bool nothingNewerThanUpload = existing.RecordedAtUtc <= item.UploadedAtUtc;

                if (item.IsGpu)
                {
                    if (nothingNewerThanUpload || !existing.GpuScore.HasValue)
                    {
                        existing.GpuScore = fetched.GpuScore;
                        existing.GpuApi = fetched.GpuApi;
                        existing.GeekbenchGpuUrl = item.Url;
                    }
                }
                else if (nothingNewerThanUpload || !existing.SingleCoreScore.HasValue)
                {
                    existing.SingleCoreScore = fetched.SingleCoreScore;
                    existing.MultiCoreScore = fetched.MultiCoreScore;
                    existing.GeekbenchCpuUrl = item.Url;
                }

                // The timestamp only moves forward to the upload time, never back, so a later
                // comparison stays consistent.
                if (nothingNewerThanUpload)
                {
                    existing.RecordedAtUtc = item.UploadedAtUtc;
                }

                // Saving comes first and removing the pending entry second. If saving throws, the
                // entry stays pending and is retried.
                _settingsService.SetResult(ExternalBenchmarkApp.Geekbench7, existing);
                _settingsService.RemovePendingResult(ExternalBenchmarkApp.Geekbench7, item.Url);
                ScoreUpdated?.Invoke(this, (ExternalBenchmarkApp.Geekbench7, existing));
            }
        }
    }

    /// <summary>Runs just one test for the given app. Used by the per-test Run buttons.</summary>
    public async Task RunSingleTestAsync(ExternalBenchmarkApp app, string displayName, string exePath, ExternalTestKind kind)
    {
        BeginRun();
        try
        {
            // Starting from the saved result keeps the scores of tests not run this time. For
            // example, a GPU-only run leaves the saved CPU scores in place.
            var accumulated = _settingsService.Get(app).LastResult ?? new ExternalBenchmarkResult();
            // Passing 1 of 1 makes RunOneStepAsync show no step counter.
            await RunOneStepAsync(app, displayName, exePath, kind, accumulated, 1, 1).ConfigureAwait(true);
        }
        finally
        {
            EndRun();
        }
    }

    /// <summary>Runs every available test for a single app, one after another.</summary>
    public async Task RunAllTestsForAppAsync(ExternalBenchmarkApp app, string displayName, string exePath)
    {
        BeginRun();
        try
        {
            var steps = BuildStepsForApp(app, displayName, exePath);
            var accumulated = _settingsService.Get(app).LastResult ?? new ExternalBenchmarkResult();
            for (int i = 0; i < steps.Count; i++)
            {
                // RunOneStepAsync returns normally after a cancel instead of throwing, so the loop
                // has to check the token itself before each step.
                if (_runCts?.IsCancellationRequested == true)
                {
                    break;
                }

                var (a, name, path, kind) = steps[i];
                await RunOneStepAsync(a, name, path, kind, accumulated, i + 1, steps.Count).ConfigureAwait(true);
            }
        }
        finally
        {
            EndRun();
        }
    }

    /// <summary>
    /// Runs every available test for every app in <paramref name="apps"/>, app by app in the given order, with a
    /// cooldown before Cinebench 2026 when Cinebench 2024 has already run. Returns a dictionary of each app's final
    /// result for whatever it managed to complete.
    /// </summary>
    public async Task<IReadOnlyDictionary<ExternalBenchmarkApp, ExternalBenchmarkResult>> RunFullPerformanceAsync(
        IReadOnlyList<(ExternalBenchmarkApp App, string DisplayName, string ExePath)> apps)
    {
        BeginRun();
        try
        {
            // All steps are built up front so totalSteps is known for the counter. For example,
            // Geekbench 7 (2 steps), Cinebench 2024 (2) and Cinebench 2026 (3) give a total of 7.
            var stepsByApp = apps.Select(a => (App: a.App, Steps: BuildStepsForApp(a.App, a.DisplayName, a.ExePath))).ToList();
            int totalSteps = stepsByApp.Sum(a => a.Steps.Count);
            // Each app must appear only once, because ToDictionary throws ArgumentException on a
            // duplicate key.
            var resultsByApp = apps.ToDictionary(a => a.App, a => _settingsService.Get(a.App).LastResult ?? new ExternalBenchmarkResult());

            int stepIndex = 0;
            bool ranCinebench2024 = false;

            foreach (var (app, steps) in stepsByApp)
            {
                if (_runCts?.IsCancellationRequested == true)
                {
                    break;
                }

                // Don't start Cinebench 2026 back-to-back with the machine still hot from Cinebench 2024.
                if (app == ExternalBenchmarkApp.Cinebench2026 && ranCinebench2024)
                {
                    await WaitForCooldownAsync().ConfigureAwait(true);
                    // Cancelling during the cooldown closes its window, so the token is checked
                    // again before starting any 2026 step.
                    if (_runCts?.IsCancellationRequested == true)
                    {
                        break;
                    }
                }

                foreach (var (a, name, path, kind) in steps)
                {
                    if (_runCts?.IsCancellationRequested == true)
                    {
                        break;
                    }

                    stepIndex++;
                    // resultsByApp[a] is the same object RunOneStepAsync changes, so the returned
                    // dictionary already holds every score written during this run.
                    await RunOneStepAsync(a, name, path, kind, resultsByApp[a], stepIndex, totalSteps).ConfigureAwait(true);
                }

                // This is set after the app's loop even if its steps were skipped after failures.
                // The cooldown therefore depends on 2024 having been attempted, not on it
                // succeeding.
                if (app == ExternalBenchmarkApp.Cinebench2024)
                {
                    ranCinebench2024 = true;
                }
            }

            return resultsByApp;
        }
        finally
        {
            EndRun();
        }
    }

    /// <summary>
    /// Shows the cooldown window and waits until it finishes — used between a Cinebench 2024 and a Cinebench 2026
    /// run in a Full Performance run. The window closes on its own the moment the whole run is cancelled.
    /// </summary>
    private async Task WaitForCooldownAsync()
    {
        CurrentStepLabel = Loc.T("ExtRun.CooldownStep");
        StatusMessage = Loc.T("ExtRun.CooldownStatus");
        // Null means there is no fraction to report while the cooldown window counts down.
        ProgressFraction = null;

        var window = new CooldownWindow(CinebenchCooldownDuration) { Owner = Application.Current.MainWindow };

        void CloseWhenRunCancelled()
        {
            // A token callback runs on whichever thread calls Cancel, so closing the window is
            // posted to the dispatcher. The IsVisible check skips a window that has already
            // finished by itself.
            _ = Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (window.IsVisible)
                {
                    window.Close();
                }
            });
        }

        var token = _runCts?.Token ?? CancellationToken.None;
        // Disposing the registration when the method returns ensures that a later cancel will not
        // try to close a finished window.
        using var registration = token.Register(CloseWhenRunCancelled);

        window.Show();
        // Continues on the UI thread so the caller's following property updates stay on the
        // dispatcher.
        await window.WaitAsync().ConfigureAwait(true);
    }

    private static readonly TimeSpan CinebenchCooldownDuration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The per-app test list: Geekbench 7 gets one CPU item (single- and multi-core come from the same run),
    /// Cinebench gets separate single-core and multi-core items; every app except Cinebench 2024 also gets a GPU item.
    /// </summary>
    private static List<(ExternalBenchmarkApp App, string DisplayName, string ExePath, ExternalTestKind Kind)> BuildStepsForApp(
        ExternalBenchmarkApp app, string displayName, string exePath)
    {
        var steps = new List<(ExternalBenchmarkApp, string, string, ExternalTestKind)>();
        if (app == ExternalBenchmarkApp.Geekbench7)
        {
            // A single Geekbench CPU step fills both the single-core and multi-core scores (see
            // RunOneStepAsync), so it has no separate multi-core step.
            steps.Add((app, displayName, exePath, ExternalTestKind.CpuSingleCore));
        }
        else
        {
            steps.Add((app, displayName, exePath, ExternalTestKind.CpuSingleCore));
            steps.Add((app, displayName, exePath, ExternalTestKind.CpuMultiCore));
        }

        // Cinebench 2024 gets no GPU step.
        if (app != ExternalBenchmarkApp.Cinebench2024)
        {
            steps.Add((app, displayName, exePath, ExternalTestKind.Gpu));
        }

        return steps;
    }

    private void BeginRun()
    {
        // Clearing everything here means the results and graphs always show only the current run.
        WasCancelled = false;
        Results.Clear();
        CpuLoadHistory.Clear();
        CpuTemperatureHistory.Clear();
        CpuPowerHistory.Clear();
        GpuLoadHistory.Clear();
        GpuTemperatureHistory.Clear();
        GpuPowerHistory.Clear();
        IsShowingResults = false;
        IsRunning = true;
        StepCounterText = null;
        // RunStarted is raised before _runCts exists, so a handler cannot cancel this run through
        // the token yet.
        RunStarted?.Invoke(this, EventArgs.Empty);
        _runCts = new CancellationTokenSource();
        StopCommand.RaiseCanExecuteChanged();

        _sensorCts = new CancellationTokenSource();
        // Started without awaiting. It keeps running alongside the steps until EndRun cancels
        // _sensorCts.
        PollSensorsAsync(_sensorCts.Token);
    }

    private void EndRun()
    {
        // Runs from each public method's finally block, so polling stops and the UI returns to its
        // idle state even when a step throws.
        _sensorCts?.Cancel();
        _runCts?.Dispose();
        // Setting the field to null makes any later ?. token check read as not cancelled, and Stop
        // becomes disabled.
        _runCts = null;
        IsRunning = false;
        StopCommand.RaiseCanExecuteChanged();
        // Set even after a cancel, so a partial run still shows the rows it collected.
        IsShowingResults = true;
        CurrentStepLabel = null;
        StatusMessage = null;
        ProgressFraction = null;
    }

    /// <summary>
    /// Runs one test and folds its result into <paramref name="accumulated"/>. On failure the user is
    /// asked (via the retry/skip callback this class's constructor is given) whether to retry or just skip
    /// it and keep going. <see cref="GeekbenchScoreUnreadableException"/> is handled separately: that result
    /// was already uploaded, so its URL is saved to settings as a pending entry to be read again later
    /// instead of re-running the test.
    /// </summary>
    private async Task RunOneStepAsync(
        ExternalBenchmarkApp app, string displayName, string exePath, ExternalTestKind kind,
        ExternalBenchmarkResult accumulated, int stepIndex, int totalSteps)
    {
        // For example, step 2 of 7 shows a counter built from 2 and 7, while a 1-of-1 run clears
        // it.
        StepCounterText = totalSteps > 1 ? Loc.F("ExtRun.StepCounter", stepIndex, totalSteps) : null;

        string kindName = kind switch
        {
            ExternalTestKind.CpuSingleCore => app == ExternalBenchmarkApp.Geekbench7 ? Loc.T("ExtRun.Kind.GeekbenchCpu") : Loc.T("Dashboard.External.CpuSingle"),
            ExternalTestKind.CpuMultiCore => Loc.T("Dashboard.External.CpuMulti"),
            ExternalTestKind.Gpu => "GPU",
            _ => kind.ToString(),
        };

        // Left-to-right marks keep a Latin app name readable inside a right-to-left label.
        CurrentStepLabel = $"\u200E{displayName}\u200E — {kindName}";

        // The loop runs again only when a failure gets a "retry" answer. Every other outcome
        // returns.
        while (true)
        {
            ProgressFraction = 0;
            StatusMessage = Loc.T("ExtRun.Starting");
            // Progress<T> created here captures the UI synchronization context, so the callbacks
            // update the bound properties on the dispatcher. A null fraction or an empty text
            // keeps the last value shown.
            var progress = new Progress<ExternalBenchmarkProgress>(p =>
            {
                if (p.Fraction is double f)
                {
                    ProgressFraction = f;
                }

                if (!string.IsNullOrEmpty(p.StatusText))
                {
                    StatusMessage = p.StatusText;
                }
            });

            // The token is read on every attempt. After EndRun it falls back to None.
            var token = _runCts?.Token ?? CancellationToken.None;
            try
            {
                switch (kind)
                {
                    case ExternalTestKind.CpuSingleCore:
                        if (app == ExternalBenchmarkApp.Geekbench7)
                        {
                            var geekbench = await _service.RunGeekbenchCpuAsync(exePath, progress, token).ConfigureAwait(true);
                            // A single Geekbench CPU run returns both scores and the result URL.
                            accumulated.SingleCoreScore = geekbench.SingleCore;
                            accumulated.MultiCoreScore = geekbench.MultiCore;
                            accumulated.GeekbenchCpuUrl = geekbench.ResultUrl;
                        }
                        else
                        {
                            accumulated.SingleCoreScore = await _service.RunCinebenchCpuSingleCoreAsync(exePath, progress, token).ConfigureAwait(true);
                        }

                        break;
                    case ExternalTestKind.CpuMultiCore:
                        accumulated.MultiCoreScore = await _service.RunCinebenchCpuMultiCoreAsync(exePath, progress, token).ConfigureAwait(true);
                        break;
                    case ExternalTestKind.Gpu:
                        if (app == ExternalBenchmarkApp.Geekbench7)
                        {
                            var geekbenchGpu = await _service.RunGeekbenchGpuAsync(exePath, progress, token).ConfigureAwait(true);
                            accumulated.GpuScore = geekbenchGpu.Score;
                            accumulated.GpuApi = geekbenchGpu.Api;
                            accumulated.GeekbenchGpuUrl = geekbenchGpu.ResultUrl;
                        }
                        else
                        {
                            accumulated.GpuScore = await _service.RunCinebenchGpuAsync(exePath, progress, token).ConfigureAwait(true);
                        }

                        break;
                }

                // The time is recorded only after a success. RecoverPendingGeekbenchResultsAsync
                // compares it with upload times to decide whether a late score may overwrite.
                accumulated.RecordedAtUtc = DateTime.UtcNow;
                _settingsService.SetResult(app, accumulated);
                ScoreUpdated?.Invoke(this, (app, accumulated));
                // The same accumulated object is saved, sent to listeners and copied into the row,
                // so all three show the same scores.
                UpsertResultRow(app, displayName, accumulated);
                StatusMessage = Loc.T("ExtRun.Done");
                return; // success
            }
            catch (OperationCanceledException)
            {
                StatusMessage = Loc.T("ExtRun.Cancelled");
                return;
            }
            catch (GeekbenchScoreUnreadableException unreadable)
            {
                // The result was uploaded but its scores couldn't be read yet — save the URL so a later
                // attempt can read it, instead of offering a retry of the whole test.
                _settingsService.AddPendingResult(app, new PendingGeekbenchResult { Url = unreadable.ResultUrl, IsGpu = unreadable.IsGpu });
                StatusMessage = Loc.T("ExtRun.GeekbenchSaved");
                // MessageBox.Show blocks until dismissed, so the run continues only after the user
                // has seen where the result was saved.
                MessageBox.Show(
                    Loc.F("ExtRun.GeekbenchSaved.Body", unreadable.ResultUrl),
                    Loc.T("ExtRun.GeekbenchSaved.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            catch (GeekbenchUploadFailedException uploadFailed)
            {
                // The upload failed — explain that in the retry/skip prompt.
                StatusMessage = Loc.T("ExtRun.GeekbenchUploadFailed");
                var stuckDetails = Loc.F("ExtRun.GeekbenchUploadFailed.Body", uploadFailed.Message);
                // The step label set above becomes the prompt's title text, and the details
                // explain the upload failure.
                if (!_askRetry(CurrentStepLabel, stuckDetails))
                {
                    StatusMessage = Loc.T("ExtRun.Skipped");
                    return;
                }
                // If Stop was pressed while the prompt was open, a "retry" answer is treated as a
                // skip so the run ends instead of starting again.
                if (_runCts?.IsCancellationRequested == true)
                {
                    StatusMessage = Loc.T("ExtRun.Skipped");
                    return;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = Loc.F("ExtRun.Error", ex.Message);
                // Any other failure, such as a missing executable or a parse error, gets the same
                // retry-or-skip choice. The raw exception message is used as the details.
                if (!_askRetry(CurrentStepLabel, ex.Message))
                {
                    StatusMessage = Loc.T("ExtRun.Skipped");
                    return;
                }
                // Retry: fall through to the next while-loop iteration, re-running this exact step.
                if (_runCts?.IsCancellationRequested == true)
                {
                    StatusMessage = Loc.T("ExtRun.Skipped");
                    return;
                }
            }
        }
    }

    private static bool AskRetryInWindow(string stepLabel, string details)
    {
        var dialog = new Views.RetryOrSkipWindow(stepLabel, details)
        {
            Owner = Application.Current?.MainWindow,
        };
        // ShowDialog returns a nullable bool, and only an explicit true counts as retry. Closing
        // the window counts as skip.
        return dialog.ShowDialog() == true;
    }

    private void UpsertResultRow(ExternalBenchmarkApp app, string displayName, ExternalBenchmarkResult result)
    {
        // Keeps one row per app. A Cinebench app's single-core, multi-core and GPU steps all
        // update the same row.
        var row = Results.FirstOrDefault(r => r.App == app);
        if (row is null)
        {
            row = new ExternalRunResultRow { App = app, DisplayName = displayName };
            Results.Add(row);
        }

        // All three scores are copied from the accumulated result, so a row also shows saved
        // scores from earlier runs.
        row.SingleCoreScore = result.SingleCoreScore;
        row.MultiCoreScore = result.MultiCoreScore;
        row.GpuScore = result.GpuScore;
        row.ApplyGeekbenchDetails(result);
    }

    private async Task PollSensorsAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // After the first delay the loop continues on a thread-pool thread, so the snapshot is
            // taken off the UI thread. Only the collection updates are marshalled to the
            // dispatcher.
            var snapshot = _hardwareInfo.GetLiveSensorSnapshot();
            // Awaiting InvokeAsync makes each sample appear before the next delay starts, so
            // samples never pile up on the dispatcher.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                AppendHistory(CpuLoadHistory, snapshot.CpuLoadPercent);
                AppendHistory(CpuTemperatureHistory, snapshot.CpuTemperatureCelsius);
                AppendHistory(CpuPowerHistory, snapshot.CpuPackagePowerWatts);
                AppendHistory(GpuLoadHistory, snapshot.GpuLoadPercent);
                AppendHistory(GpuTemperatureHistory, snapshot.GpuTemperatureCelsius);
                AppendHistory(GpuPowerHistory, snapshot.GpuPackagePowerWatts);
            });

            try
            {
                // Cancelling _sensorCts ends the delay right away, so polling stops within one
                // cycle of EndRun.
                await Task.Delay(SensorPollIntervalMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static void AppendHistory(ObservableCollection<double> history, double value)
    {
        history.Add(value);
        // Trims from the front, so the collection keeps only the newest 180 samples. For example,
        // the 181st sample causes the oldest one to be removed.
        while (history.Count > MaxHistorySamples)
        {
            history.RemoveAt(0);
        }
    }
}
