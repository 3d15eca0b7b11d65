/*
 * Runs the GPU render test through an injected or default engine while a background loop polls
 * live sensor readings every half second, then turns the engine's run result into a scored,
 * flagged GpuBenchmarkResult. ExecuteAsync starts the sensor loop first, so its latest snapshot
 * feeds both the live charts and the telemetry probe the engine calls during the run. Each
 * progress report from the engine updates the stage label and publishes a fresh progress object
 * carrying the latest sensor values. However the run ends, the sensor loop is cancelled and
 * awaited before ExecuteAsync returns. BuildResult and ScoreFromFrameMs are static, so a run can
 * be scored without a view model instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using Vortice.DXGI;

using GallaVia.Helpers;
using GallaVia.Localization;
using GallaVia.Services;
using GallaVia.Models;

namespace GallaVia.ViewModels.Modules
{
    /// <summary>
    /// ExecuteAsync returns true whenever a result was built, incomplete or inconsistent ones
    /// included, and false when the engine threw anything other than cancellation.
    /// </summary>
    public class GpuBenchmarkViewModel : TestModuleViewModelBase
    {
        // Sampling intervals.
        const int SensorPollIntervalMs = 500;

        // Cap the per-sensor history shown on the live chart (oldest dropped first).
        const int MaxHistorySamples = 180;

        public static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(3);
        readonly IGpuRaymarchBenchmark _engine;
        readonly IHardwareInfoService _hardwareInfo;
        readonly TimeSpan _testDuration;

        GpuBenchmarkProgress _progress = new();

        GpuBenchmarkResult? _result;
        public GpuBenchmarkResult? Result
        {
            get => _result;
            private set => SetField(ref _result, value);
        }

        BitmapSource? _previewImage;
        public BitmapSource? PreviewImage
        {
            get => _previewImage;
            private set => SetField(ref _previewImage, value);
        }

        public ObservableCollection<double> LoadHistory { get; } = new();
        public ObservableCollection<double> TemperatureHistory { get; } = new();
        public ObservableCollection<double> PowerHistory { get; } = new();

        string _adapterName = "—";
        public string AdapterName
        {
            get => _adapterName;
            private set => SetField(ref _adapterName, value);
        }

        string _errorMessage = "";
        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetField(ref _errorMessage, value);
        }

        GpuBenchmarkStage _stage;
        /// <summary>
        /// Written by OnRenderProgress and read only by StageLabel; once _isFinished is set in the
        /// finally block it overrides them.
        /// </summary>
        int _stageFramesDone;
        int _stageFramesTotal;
        bool _isFinished;

        double      _currentGpuTemperature;
        double      _currentGpuLoadPercent;
        double      _currentGpuPowerWatts;
        // Most recent snapshot polled by the sensor task; read by the telemetry probe handed to the engine.
        volatile SensorSnapshot? _lastSnapshot;

        // Pass-to-pass spread above which a run is `Inconsistent`.
        public const double MaxConsistentPassSpreadPercent = 8.0;

        /// <summary>
        /// Computed on every read, so a change notification is raised after stage updates, on
        /// finish and on language change. Only the Measuring text shows the stage's total frame
        /// count.
        /// </summary>
        public string StageLabel => _isFinished
            ? Loc.T("Gpu.Stage.Done")
            : _stage switch
            {
                GpuBenchmarkStage.WarmUp => Loc.F("Gpu.Stage.WarmUp", _stageFramesDone),
                GpuBenchmarkStage.Measuring => Loc.F("Gpu.Stage.Measuring", _stageFramesDone, _stageFramesTotal),
                GpuBenchmarkStage.Sustained => Loc.F("Gpu.Stage.Sustained", _stageFramesDone),
                _ => Loc.T("Gpu.Stage.Initializing"),
            };

        public string ReferenceLabel => Loc.F("Gpu.Reference", "RTX 5070 Laptop GPU");

        public GpuBenchmarkViewModel(IHardwareInfoService hardwareInfo, TimeSpan? duration = null, IGpuRaymarchBenchmark? engine = null)
            : base(TestModule.GpuBenchmark, "GPU Render Test", "Off-screen Direct3D 11 raymarch")
        {
            _hardwareInfo = hardwareInfo;
            _engine = engine ?? new GpuRaymarchBenchmark();
            _testDuration = duration ?? DefaultDuration;
            // A weak subscription, so the localization singleton does not keep this view model
            // alive; a language switch re-raises StageLabel only.
            WeakEventManager<Loc, EventArgs>.AddHandler(Loc.Instance, "LanguageChanged", (_, _) =>
            {
                OnPropertyChanged(nameof(StageLabel));
            });
        }

        public GpuBenchmarkProgress Progress
        {
            get => _progress;
            private set => SetField(ref _progress, value);
        }

        /// <summary>
        /// Scales inversely with frame time around the 19.65 ms reference: 19.65 ms gives 100.0, 25
        /// ms gives 78.6, 10 ms gives 196.5. Zero, negative or NaN input returns 0 instead of
        /// dividing.
        /// </summary>
        public static double ScoreFromFrameMs(double frameMs) => frameMs > 0 ? Math.Round(19.65 / frameMs * 100.0, 1) : 0;

        protected override async Task<bool> ExecuteAsync(CancellationToken cancellationToken)
        {
            AdapterName = GpuAdapterLocator.HighPerformance?.Name ?? "—";
            // Linked so the sensor loop stops either when the module is cancelled or when the
            // finally block cancels it after the run.
            using var sensorCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Task? sensorTask = null;
            // _lastSnapshot is refreshed only by PollGpuSensorsAsync below.
            sensorTask = PollGpuSensorsAsync(sensorCts.Token);

            // The engine reports per-frame progress live.
            var progress = new Progress<GpuRenderProgress>(OnRenderProgress);
            // The preview callback posts PreviewImage through this dispatcher with BeginInvoke, so
            // the assignment runs on the UI thread and the engine does not wait for it.
            var uiDispatcher = Application.Current.Dispatcher;

            try
            {
                // Taken before the run, so MeasuredAtUtc records when the run started rather than
                // when scoring happened.
                var startedAtUtc = DateTime.UtcNow;
                var run = await _engine.RunAsync(
                    _testDuration, progress,
                    image => uiDispatcher.BeginInvoke(() => PreviewImage = image),
                    cancellationToken,
                    // Telemetry probe built from the latest polled sensor snapshot.
                    () =>
                    {
                        // Reads the volatile field once so every check below uses the same
                        // snapshot; before the first poll finishes the probe returns null. Values
                        // of zero or below become null, marking them unavailable rather than real
                        // zero readings.
                        var snapshot = _lastSnapshot;
                        if (snapshot is null) return null;
                        return new GpuTelemetryReading
                        {
                            Source = "lhm",
                            GraphicsClockMHz = snapshot.GpuClockMHz > 0 ? snapshot.GpuClockMHz : null,
                            PowerWatts = snapshot.GpuPackagePowerWatts > 0 ? snapshot.GpuPackagePowerWatts : null,
                            TemperatureCelsius = snapshot.GpuTemperatureCelsius > 0 ? snapshot.GpuTemperatureCelsius : null,
                            UtilizationPercent = snapshot.GpuLoadPercent > 0 ? snapshot.GpuLoadPercent : null,
                        };
                    });
                AdapterName = run.AdapterName;
                Result = BuildResult(run, startedAtUtc);
                // Incomplete and Inconsistent runs still return true with Result set; ErrorMessage
                // is what tells the user about them.
                if (Result.Status == BenchmarkResultStatus.Incomplete) { ErrorMessage = Loc.T("Gpu.Incomplete"); }
                else if (Result.Status == BenchmarkResultStatus.Inconsistent) { ErrorMessage = Loc.F("Gpu.Inconsistent", MaxConsistentPassSpreadPercent); }
                return true;
            }
            catch (OperationCanceledException)
            {
                throw; // let the base VM mark the module cancelled
            }
            catch (Exception ex)
            {
                // Device removed, hung or reset result codes get a localized device-lost message;
                // any other exception shows its own message.
                var detail = ex is SharpGen.Runtime.SharpGenException s && IsDeviceLost(s)
                    ? Loc.T("Gpu.DeviceRemoved")
                    : ex.Message;
                ErrorMessage = Loc.F("Gpu.Error", detail);
                return false;
            }
            finally
            {
                _isFinished = true;
                OnPropertyChanged(nameof(StageLabel));
                // Stops the sensor loop and waits for it, so nothing updates the histories or
                // _lastSnapshot after the module returns; whatever exception ended the loop is
                // swallowed, so a failed sensor read never replaces the run's outcome.
                sensorCts.Cancel();
                if (sensorTask is not null)
                {
                    try { await sensorTask.ConfigureAwait(true); }
                    catch (Exception) { }
                }
            }
        }

        static bool IsDeviceLost(SharpGen.Runtime.SharpGenException ex) =>
            ex.ResultCode == ResultCode.DeviceRemoved
            || ex.ResultCode == ResultCode.DeviceHung
            || ex.ResultCode == ResultCode.DeviceReset;

        /// <summary>
        /// Replaces Progress with a new object per report, pairing the engine's rolling frame time
        /// with the sensor values stored by the last poll. FPS is 0 when the rolling frame time is
        /// not positive; 15 ms gives about 66.7 FPS.
        /// </summary>
        void OnRenderProgress(GpuRenderProgress p)
        {
            _stage = p.Stage;
            _stageFramesDone = p.FramesDone;
            _stageFramesTotal = p.FramesInStage;
            OnPropertyChanged(nameof(StageLabel));

            Progress = new GpuBenchmarkProgress
            {
                ElapsedSeconds = p.ElapsedSeconds,
                TotalDurationSeconds = _testDuration.TotalSeconds,
                CurrentFrameMs = p.RollingFrameMs,
                CurrentFps = p.RollingFrameMs > 0 ? 1000.0 / p.RollingFrameMs : 0,
                CurrentScore = ScoreFromFrameMs(p.RollingFrameMs),
                CurrentTemperature = _currentGpuTemperature,
                CurrentLoadPercent = _currentGpuLoadPercent,
                CurrentPowerWatts = _currentGpuPowerWatts,
            };
        }

        /// <summary>
        /// Flags describe the capture conditions; frame statistics and the score are filled in only
        /// for complete runs with a positive median pass frame time.
        /// </summary>
        public static GpuBenchmarkResult BuildResult(GpuRaymarchRunResult run, DateTime? measuredAtUtc = null)
        {
            // Flags describing the conditions the run was captured under.
            var flags = new List<string>();
            var power = run.PowerAtStart;
            // Battery is flagged if either the start or the end of the run was off AC; power-saver
            // looks only at the starting state.
            if (power?.OnAcPower == false || run.PowerAtEnd?.OnAcPower == false) { flags.Add("battery"); }
            if (power?.BatterySaverOn == true || power?.WindowsPowerMode == "best-efficiency") { flags.Add("power-saver"); }
            if (run.WarmUpEndedBy == "max") { flags.Add("warmup-not-settled"); }
            var scored = run.ScoredTelemetry;
            // A null share fails these patterns, so missing scoring telemetry never adds
            // thermal-limit or low-perf-state.
            if (scored?.ThermalLimitedShare is > 0.25) { flags.Add("thermal-limit"); }
            if (scored?.FullPerformanceShare is < 0.5) { flags.Add("low-perf-state"); }

            // PeakTemperatureCelsius is the highest temperature in all run telemetry; with no
            // readings the default 0 fails the positive test and the field is null.
            var result = new GpuBenchmarkResult
            {
                ScoringVersion = BenchmarkScoring.GpuScoringVersion,
                RunId = Guid.NewGuid().ToString("D"),
                MeasuredAtUtc = measuredAtUtc ?? DateTime.UtcNow,
                AdapterName = run.AdapterName,
                DedicatedVideoMemoryGB = run.DedicatedVideoMemoryGB,
                AdapterVendorId = run.AdapterVendorId,
                AdapterDeviceId = run.AdapterDeviceId,
                DriverVersion = run.DriverVersion,
                RenderWidth = run.InternalWidth,
                RenderHeight = run.InternalHeight,
                OutputWidth = run.OutputWidth,
                OutputHeight = run.OutputHeight,
                SamplesPerPixel = run.SamplesPerPixel,
                DurationSeconds = Math.Round(run.TotalSeconds, 1),
                ReferenceFrameMs = 19.65,
                WorkloadFrames = run.WorkloadFrames,
                WarmUpSeconds = run.WarmUpSeconds,
                WarmUpEndedBy = run.WarmUpEndedBy,
                // Static capture context.
                PowerSource = power?.OnAcPower == true ? "ac" : power?.OnAcPower == false ? "battery" : null,
                PowerPlan = power?.PowerPlanName,
                WindowsPowerMode = power?.WindowsPowerMode,
                // Scoring-stage clock/power.
                ScoredClockMHz = scored?.MeanClockMHz,
                ScoredPowerWatts = scored?.MeanPowerWatts,
                // Mean scoring-stage power limit.
                ScoredPowerLimitWatts = scored?.MeanPowerLimitWatts,
                // Peak power limit across the whole run.
                MaxPowerLimitWatts = run.MaxPowerLimitWatts,
                PeakTemperatureCelsius = run.Telemetry
                    .Select(t => t.Reading.TemperatureCelsius)
                    .Where(t => t.HasValue)
                    .Select(t => t!.Value)
                    .DefaultIfEmpty(0)
                    .Max() is var peakTemp && peakTemp > 0 ? peakTemp : null,
                FullPerformanceShare = scored?.FullPerformanceShare,
                Flags = flags,
            };

            // Incomplete runs return early with flags and capture context but no frame figures or
            // score; the reason falls back to "incomplete".
            if (!run.Complete || run.MedianPassFrameMs <= 0)
            {
                result.Status = BenchmarkResultStatus.Incomplete;
                result.IncompleteReason = run.IncompleteReason ?? "incomplete";
                return result;
            }

            var medianMs = run.MedianPassFrameMs;
            // Takes the GPU time per frame when present, else wall time, drops non-finite and
            // non-positive values and sorts slowest first, so index 0 is the slowest frame and the
            // last index the fastest.
            var allVisibleFrames = run.MeasuredFrameLog
                .Select(f => f.GpuMs ?? f.WallMs)
                .Where(ms => double.IsFinite(ms) && ms > 0)
                .OrderByDescending(ms => ms)
                .ToList();
            // Averages the slowest 1% of frames, at least one: 450 frames average the 4 slowest,
            // 80 frames just the slowest. With no valid frames it averages medianMs alone, making
            // OnePercentLowFps equal AverageFps.
            var onePercentSlowFrame = allVisibleFrames
                .Take(Math.Max(1, allVisibleFrames.Count / 100))
                .DefaultIfEmpty(medianMs)
                .Average();

            result.PassFrameMs = run.PassFrameMs.ToList();
            result.MedianPassFrameMs = medianMs;
            result.PassSpreadPercent = run.PassSpreadPercent;
            result.TotalFramesRendered = run.MeasuredFrameLog.Count;
            // Both average figures come from the median pass frame time: a 25 ms median gives
            // 25.00 ms, 40.00 FPS and a score of 78.6.
            result.AverageFrameTimeMs = Math.Round(medianMs, 2);
            result.AverageFps = Math.Round(1000.0 / medianMs, 2);
            // Min and max FPS come from the slowest and fastest valid frames, and are 0 when none
            // remain.
            result.MinFps = allVisibleFrames.Count > 0 ? Math.Round(1000.0 / allVisibleFrames[0], 2) : 0;
            result.MaxFps = allVisibleFrames.Count > 0 ? Math.Round(1000.0 / allVisibleFrames[^1], 2) : 0;
            result.OnePercentLowFps = Math.Round(1000.0 / onePercentSlowFrame, 2);
            result.TimestampMeanFrameMs = run.TimestampMeanFrameMs;
            result.GpuBusyShare = run.GpuBusyShare;
            result.Score = ScoreFromFrameMs(medianMs);
            // Informational only, never averaged into Score.
            result.SustainedAverageFrameTimeMs = run.SustainedMeanFrameMs is { } sMs ? Math.Round(sMs, 2) : null;
            // Both sustained figures are null when the engine reported no sustained mean.
            result.SustainedScore = run.SustainedMeanFrameMs is { } sScore ? ScoreFromFrameMs(sScore) : null;

            // A spread above 8 percent marks the result Inconsistent and adds a flag, but the
            // score stays filled in; otherwise Status keeps the value it was created with.
            if (run.PassSpreadPercent > MaxConsistentPassSpreadPercent)
            {
                result.Status = BenchmarkResultStatus.Inconsistent;
                flags.Add("inconsistent");
            }

            return result;
        }

        /// <summary>
        /// Reads each snapshot on the thread pool via Task.Run, then resumes on the captured
        /// context to update the fields and the chart collections.
        /// </summary>
        async Task PollGpuSensorsAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // If the token is already cancelled, awaiting Task.Run throws
                // OperationCanceledException, which leaves this method and is caught where
                // ExecuteAsync awaits it.
                var snapshot = await Task.Run(_hardwareInfo.GetLiveSensorSnapshot, token).ConfigureAwait(true);

                _lastSnapshot = snapshot;
                _currentGpuTemperature = snapshot.GpuTemperatureCelsius;
                _currentGpuLoadPercent = snapshot.GpuLoadPercent;
                _currentGpuPowerWatts = snapshot.GpuPackagePowerWatts;

                AppendHistory(LoadHistory, _currentGpuLoadPercent);
                AppendHistory(TemperatureHistory, _currentGpuTemperature);
                AppendHistory(PowerHistory, _currentGpuPowerWatts);

                // Cancellation during the wait ends the loop normally instead of throwing.
                try { await Task.Delay(SensorPollIntervalMs, token).ConfigureAwait(true); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Keeps at most 180 samples by dropping the oldest; at one sample per 500 ms poll that
        /// covers at least the last 90 seconds.
        /// </summary>
        static void AppendHistory(ObservableCollection<double> history, double value)
        {
            history.Add(value);
            if (history.Count > MaxHistorySamples)
                history.RemoveAt(0);
        }
    }
}
