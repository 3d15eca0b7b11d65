/*
 * Runs a timed CPU benchmark in up to three phases on dedicated threads and turns their timings
 * into scores and warning flags. RunCpuStressTestAsync drives the phases in order while
 * MonitorAsync polls sensors every half second alongside them. Both share one RunState: the
 * workers increment its unit counter, and the monitor reads its phase, clock and counter into
 * samples. RunBatch and RunSustained spread RunUnit calls over threads through RunOnThreads. Once
 * the monitor has stopped, the recorded samples yield mean clock and power figures and an
 * end-to-start rate ratio.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using GallaVia.Helpers;
using GallaVia.Models;

namespace GallaVia.Services;

/// <summary>
/// CPU benchmark. Each unit counts the primes among a fixed range of
/// consecutive odd numbers by trial division (<see cref="RunUnit"/>).
///
/// <para><b>Phases.</b></para>
/// <list type="bullet">
/// <item><b>Multi-core</b>: a batch of <see cref="MultiCoreUnits"/> units on
/// every logical core; score = reference time / wall time × 1000.</item>
/// <item><b>Single-core</b>: a batch of <see cref="SingleCoreUnits"/> units on
/// one thread at the highest priority; score = reference time / wall time × 100.</item>
/// <item><b>Sustained</b> (only if more than 5 s of the requested duration
/// remain): all cores until the duration is used up; score = unit rate in the
/// final window relative to the reference machine's multi-core rate × 1000.</item>
/// </list>
///
/// <para>A unit that finds a prime count other than
/// <see cref="ExpectedPrimesPerUnit"/> is counted as a wrong result, and the
/// run is then reported as unverified.</para>
/// </summary>
public sealed class BenchmarkEngine : IBenchmarkEngine
{
    /// <summary>Scoring formula version.</summary>
    public const int ScoringVersion = 3;

    /// <summary>First candidate of each unit's odd-number range.</summary>
    public const long UnitRangeStart = 40_000_001;

    /// <summary>Odd candidates per unit.</summary>
    public const int UnitOddCandidates = 10_000;

    /// <summary>Units in the multi-core batch.</summary>
    public const int MultiCoreUnits = 30_000;

    /// <summary>Units in the single-core batch.</summary>
    public const int SingleCoreUnits = 2_400;

    /// <summary>Primes each unit must find; any other count is a wrong result.</summary>
    public const int ExpectedPrimesPerUnit = 1145;

    /// <summary>Background CPU load (%) during the multi-core phase above which the run is flagged.</summary>
    public const double BackgroundLoadFlagPercent = 25.0;

    /// <summary>Reference machine's wall time (ms) for the multi-core batch.</summary>
    private const double ReferenceMultiCoreMs = 19505.0;

    /// <summary>Reference machine's wall time (ms) for the single-core batch.</summary>
    private const double ReferenceSingleCoreMs = 10633.0;

    /// <summary>At or above this (°C) thermal throttling is reported.</summary>
    private const double ThrottleTemperatureThresholdC = 95.0;

    /// <summary>How often the sensors and progress are read.</summary>
    private const int SensorPollIntervalMs = 500;

    /// <summary>
    /// Used only by MonitorAsync, to take a sensor snapshot on each poll.
    /// </summary>
    private readonly IHardwareInfoService _hardwareInfo;

    /// <summary>Length of the measured window at the end of the sustained phase.</summary>
    private static readonly TimeSpan SustainedWindow = TimeSpan.FromSeconds(60);

    public BenchmarkEngine(IHardwareInfoService hardwareInfo)
    {
        _hardwareInfo = hardwareInfo ?? throw new System.ArgumentNullException(nameof(hardwareInfo));
    }

    public async Task<CpuBenchmarkResult> RunCpuStressTestAsync(
        TimeSpan duration,
        IProgress<CpuBenchmarkProgress> progress,
        CancellationToken cancellationToken)
    {
        // Logical processor count; the floor of 1 keeps the thread array and the worker pool
        // non-empty.
        int threadCount = Math.Max(1, Environment.ProcessorCount);
        // RunState starts its Total stopwatch when it is constructed, so elapsed time, remaining
        // time and overall progress are all measured from here.
        var run = new RunState(duration);
        var startedAtUtc = System.DateTime.UtcNow;
        // Power state is read once before any work, so the battery and power-saver flags describe
        // the machine at the start of the run.
        var power = PowerStatusReader.Read();

        // A linked source lets the finally block stop the monitor without touching the caller's
        // token, while caller cancellation still stops it.
        var monitorCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task monitorTask;

        try
        {
            // MonitorAsync runs synchronously up to its first await, so one sample and one
            // progress report are taken before the first Begin call.
            monitorTask = MonitorAsync(run, progress, monitorCts.Token);

            double? sustainedUnitsPerMs = null;
            double multiMs;
            double singleMs;
            double? multiBackground;
            double? singleBackground;

            try
            {
                // Begin resets the unit counter and restarts the phase clock before the meter
                // starts, so samples and progress for this phase count from zero.
                run.Begin(CpuBenchmarkPhase.MultiCore, MultiCoreUnits);
                // The meter brackets only this batch; its reading is compared with
                // BackgroundLoadFlagPercent when the flags are built.
                var meter = BackgroundCpuMeter.Start();
                // Cancellation surfaces either from Task.Run before the batch starts or from the
                // per-unit check inside RunBatch; in both cases the finally below still runs.
                multiMs = await Task.Run(
                    () => RunBatch(threadCount, MultiCoreUnits, run, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                multiBackground = meter.StopPercent();

                run.Begin(CpuBenchmarkPhase.SingleCore, SingleCoreUnits);
                meter = BackgroundCpuMeter.Start();
                singleMs = await Task.Run(
                    () => RunBatch(1, SingleCoreUnits, run, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                singleBackground = meter.StopPercent();

                // Example: a 120 s run whose first two phases took 40 s leaves 80 s, so the
                // sustained phase runs for 80 s. With 5 s or less left, that phase is skipped and
                // SustainedScore stays null.
                var remaining = duration - run.Total.Elapsed;
                if (remaining > TimeSpan.FromSeconds(5))
                {
                    run.Begin(CpuBenchmarkPhase.Sustained, units: 0);
                    sustainedUnitsPerMs = await Task.Run(
                        () => RunSustained(threadCount, remaining, run, cancellationToken),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // Stop the monitor whether the run finished or was cancelled —
                // otherwise it outlives the run holding the sample buffer.
                monitorCts.Cancel();
                // Awaiting the monitor ensures that no further Record call can add samples after
                // run.Samples() copies them below.
                try { await monitorTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { /* expected on cancel */ }
            }

            // Reference machine's multi-core rate in units per millisecond.
            var reference = MultiCoreUnits / ReferenceMultiCoreMs;
            var samples = run.Samples();
            // Only multi-core samples are used. A ratio outside 0.85 to 1.15 adds the uneven-multi
            // flag; for example, 0.80 means the last third ran 20% slower than the first.
            var multiRateRatio = EndToStartRateRatio(
                samples.Where(s => s.Phase == CpuBenchmarkPhase.MultiCore).ToList());

            var flags = new List<string>();
            if (power.OnAcPower is false) flags.Add("battery");
            if (power.BatterySaverOn || power.WindowsPowerMode == "best-efficiency") flags.Add("power-saver");
            // The relational pattern is false for null and for exactly 25, so only a measured load
            // above the threshold is flagged.
            if (multiBackground is > BackgroundLoadFlagPercent) flags.Add("background-load");
            if (run.ThrottleDetected) flags.Add("thermal-limit");
            if (multiRateRatio is { } r && (r < 0.85 || r > 1.15)) flags.Add("uneven-multi");

            // Worked scores: a 9752.5 ms multi-core batch gives 19505 / 9752.5 × 1000 = 2000.0,
            // and a 21266 ms single-core batch gives 10633 / 21266 × 100 = 50.0. A sustained
            // 3.0762 units per ms against the reference 30000 / 19505 ≈ 1.5381 gives 2000.0.
            var result = new CpuBenchmarkResult
            {
                RunId = System.Guid.NewGuid().ToString("D"),
                MeasuredAtUtc = startedAtUtc,
                Flags = flags,
                MultiBackgroundCpuPercent = multiBackground,
                SingleBackgroundCpuPercent = singleBackground,
                MultiEndToStartRateRatio = multiRateRatio,
                MultiMeanClockMHz = MeanOf(samples, CpuBenchmarkPhase.MultiCore, s => s.ClockMHz),
                MultiMeanPowerWatts = MeanOf(samples, CpuBenchmarkPhase.MultiCore, s => s.PowerWatts),
                SingleMeanClockMHz = MeanOf(samples, CpuBenchmarkPhase.SingleCore, s => s.ClockMHz),
                PowerSource = power.OnAcPower is bool ac ? (ac ? "ac" : "battery") : null,
                PowerPlan = power.PowerPlanName,
                WindowsPowerMode = power.WindowsPowerMode,
                ScoringVersion = ScoringVersion,
                ThreadsUsed = threadCount,
                DurationSeconds = run.Total.Elapsed.TotalSeconds,
                MultiCoreBatchMs = Math.Round(multiMs, 1),
                SingleCoreBatchMs = Math.Round(singleMs, 1),
                // Reference time over measured time: the reference machine
                // scores 1000 multi-core and 100 single-core.
                Score = ScoreFromMs(ReferenceMultiCoreMs, multiMs, 1000.0),
                SingleCoreScore = ScoreFromMs(ReferenceSingleCoreMs, singleMs, 100.0),
                SustainedScore = sustainedUnitsPerMs is { } spm
                    ? Math.Round(spm / reference * 1000.0, 1)
                    : null,
                ReferenceMultiCoreMs = ReferenceMultiCoreMs,
                ReferenceSingleCoreMs = ReferenceSingleCoreMs,
                ResultsVerified = run.WrongResults == 0,
                WrongResults = run.WrongResults,
                PeakTemperatureCelsius = run.PeakTemperature,
                ThermalThrottleDetected = run.ThrottleDetected,
            };
            return result;
        }
        finally
        {
            // Disposed only after the inner finally has cancelled and awaited the monitor, so its
            // token is no longer in use.
            monitorCts.Dispose();
        }
    }

    /// <summary>
    /// Higher-is-better ratio: reference time in milliseconds over the
    /// measured wall time, times <paramref name="scale"/>, rounded to 0.1.
    /// Returns 0 when no time was measured.
    /// </summary>
    public static double ScoreFromMs(double referenceMs, double measuredMs, double scale = 100.0)
        => measuredMs > 0 ? Math.Round(referenceMs / measuredMs * scale, 1) : 0.0;

    /// <summary>Mean of the positive readings of a sensor for one phase, rounded to 0.1.</summary>
    private static double? MeanOf(
        List<MonitorSample> samples,
        CpuBenchmarkPhase phase,
        Func<MonitorSample, double> value)
    {
        // Zero readings are dropped before averaging, so clocks of 0, 3000 and 3200 MHz give
        // 3100.0 rather than 2066.7.
        var readings = samples
            .Where(s => s.Phase == phase)
            .Select(value)
            .Where(v => v > 0) // unsupported sensors read as exactly 0
            .ToList();
        return readings.Count > 0 ? Math.Round(readings.Average(), 1) : null;
    }

    /// <summary>
    /// Unit rate of the phase's last third relative to its first third.
    /// Null with fewer than 6 samples, under 6 s of phase time, or no
    /// progress in the first third.
    /// </summary>
    /// <param name="samples">Monitor samples of one phase, in order.</param>
    public static double? EndToStartRateRatio(
        IReadOnlyList<(double PhaseMs, long Units)> samples)
    {
        if (samples.Count < 6) return null;
        var total = samples[^1].PhaseMs;
        if (total < 6_000) return null;

        (double Ms, long Units) MinMonitorRead(double ms) =>
            samples.OrderBy(s => Math.Abs(s.PhaseMs - ms)).First();

        // MinMonitorRead returns the sample whose PhaseMs is nearest the target; OrderBy is
        // stable, so ties go to the earlier sample.
        var start = MinMonitorRead(0);
        var thirdA = MinMonitorRead(total / 3);
        var thirdB = MinMonitorRead(total * 2 / 3);
        var end = samples[^1];

        // The 1 ms floor keeps two samples with the same timestamp from dividing by zero.
        double Rate((double Ms, long Units) a, (double Ms, long Units) b) =>
            (b.Units - a.Units) / Math.Max(1.0, b.Ms - a.Ms);

        var startRate = Rate(start, thirdA);
        var endRate = Rate(thirdB, end);
        // Example: a 9000 ms phase with samples (0, 0), (3000, 4500), (6000, 9000) and (9000,
        // 13000) gives a start rate of 1.5 and an end rate of about 1.333 units per ms, so the
        // ratio is 0.889. The result is null when the first third made no progress.
        return startRate > 0 ? Math.Round(endRate / startRate, 3) : null;
    }

    /// <param name="samples">Monitor samples for one phase, with PhaseMs/Units.</param>
    private static double? EndToStartRateRatio(List<MonitorSample> samples) =>
        EndToStartRateRatio(samples.Select(s => (s.PhaseMs, s.Units)).ToList());

    // ----- run phases ------------------------------------------------------

    /// <summary>Runs a fixed batch of units on the given number of threads and returns its wall time.</summary>
    /// <remarks>Each thread claims the next unit index until the batch is used up.</remarks>
    private static double RunBatch(int threads, int units, RunState run, CancellationToken cancellationToken)
    {
        // Starting at -1 makes the first Interlocked.Increment return index 0. Each index goes to
        // exactly one thread, and once the batch is used up the counter overshoots by at most one
        // per thread.
        int next = -1;
        var stopwatch = Stopwatch.StartNew();

        RunOnThreads(threads, () =>
        {
            while (Interlocked.Increment(ref next) < units)
            {
                // Checked before each unit, so a cancelled batch stops within one unit per thread;
                // the exception is rethrown by RunOnThreads.
                cancellationToken.ThrowIfCancellationRequested();
                run.Complete(RunUnit());
            }
        });

        stopwatch.Stop();
        return stopwatch.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Runs units on all threads for <paramref name="length"/> and returns the
    /// unit rate (units per millisecond) in the final window: the last
    /// <see cref="SustainedWindow"/>, or the second half when the phase is
    /// shorter than two windows. Returns 0 when no time was measured.
    /// </summary>
    private static double RunSustained(int threads, TimeSpan length, RunState run,
        CancellationToken cancellationToken)
    {
        // Example: a 150 s phase gives a 60 s window starting at 90 s. An 80 s phase is under two
        // windows, so its window is 40 s starting at 40 s.
        var window = length.TotalSeconds >= SustainedWindow.TotalSeconds * 2
            ? SustainedWindow
            : length / 2;
        var windowStartsAt = length - window;
        var stopwatch = Stopwatch.StartNew();
        long unitsInWindow = 0;
        long windowStartTicks = 0;

        RunOnThreads(threads, () =>
        {
            // The time check comes before each unit, so units started just before the end finish
            // after it; the elapsed time read after the joins includes them.
            while (stopwatch.Elapsed < length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                run.Complete(RunUnit());
                if (stopwatch.Elapsed >= windowStartsAt)
                {
                    // Only the first unit finishing inside the window stores its time, so the
                    // window is measured from that completion rather than from windowStartsAt. If
                    // no unit finishes inside it, the count stays 0 and the method returns 0.
                    Interlocked.CompareExchange(ref windowStartTicks, stopwatch.ElapsedTicks, 0);
                    Interlocked.Increment(ref unitsInWindow);
                }
            }
        });

        double windowMs = (stopwatch.ElapsedTicks - Interlocked.Read(ref windowStartTicks))
                          * 1000.0 / Stopwatch.Frequency;
        return windowMs > 0 ? Interlocked.Read(ref unitsInWindow) / windowMs : 0;
    }

    /// <summary>
    /// Runs <paramref name="work"/> on <paramref name="count"/> background threads, at the
    /// highest priority when there is only one thread and above normal otherwise, waits for
    /// all of them, and rethrows the first failure on the caller.
    /// </summary>
    private static void RunOnThreads(int count, Action work)
    {
        var single = count == 1;
        // Holds the first exception only; the CompareExchange drops later failures from other
        // threads.
        Exception? failure = null;
        var threads = new Thread[count];
        for (int t = 0; t < count; t++)
        {
            threads[t] = new Thread(() =>
            {
                // The scope is disposed when the thread's work ends, so whatever it applies lasts
                // only for this run of work.
                using var _ = PerformanceThreadScope.Enter(
                    single,
                    single ? ThreadPriority.Highest : ThreadPriority.AboveNormal);
                try { work(); }
                catch (Exception ex) { Interlocked.CompareExchange(ref failure, ex, null); }
            }) { IsBackground = true };
            threads[t].Start();
        }
        // A failure does not stop the other threads; Join waits for each one to leave its own loop
        // before anything is rethrown.
        foreach (var thread in threads) thread.Join();
        // ExceptionDispatchInfo keeps the worker's stack trace, and a cancellation reaches the
        // caller through Task.Run as OperationCanceledException.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// One benchmark unit: count the primes among
    /// <see cref="UnitOddCandidates"/> consecutive odd numbers starting at
    /// <see cref="UnitRangeStart"/>, by trial division.
    /// </summary>
    private static int RunUnit()
    {
        int primes = 0;
        for (int i = 0; i < UnitOddCandidates; i++)
        {
            // Candidates run from 40,000,001 (i = 0) to 40,019,999 (i = 9999), the same range for
            // every unit, so every correct unit finds the same count.
            long candidate = UnitRangeStart + 2L * i;
            if (IsPrime(candidate)) primes++;
        }

        return primes;
    }

    /// <summary>Simple deterministic primality check used as CPU work.</summary>
    private static bool IsPrime(long n)
    {
        if (n < 2) return false;
        // Evens and multiples of 3 are settled here, so the loop only tests divisors of the form
        // 6k ± 1.
        if (n % 2 == 0) return n == 2;
        if (n % 3 == 0) return n == 3;

        // For the largest candidate, 40,019,999, the square root is about 6326, so the loop runs
        // about 1054 rounds when no divisor is found.
        long limit = (long)Math.Sqrt(n);
        for (long i = 5; i <= limit; i += 6)
        {
            if (n % i == 0 || n % (i + 2) == 0) return false;
        }

        return true;
    }

    // ----- live progress + sensor monitoring -------------------------------

    /// <summary>
    /// Polls the sensors for the whole run: tracks the peak CPU temperature,
    /// marks throttling once it reaches <see cref="ThrottleTemperatureThresholdC"/>,
    /// records samples and reports progress.
    /// </summary>
    private async Task MonitorAsync(
        RunState run,
        IProgress<CpuBenchmarkProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // An exception from this call is not caught here, so it ends the monitor and is
                // rethrown where the run awaits it.
                var sensors = _hardwareInfo.GetLiveSensorSnapshot();

                // PeakTemperature starts at 0, so the first positive reading becomes the peak, and
                // a sensor reading 0 never raises it.
                if (sensors.CpuTemperatureCelsius > run.PeakTemperature)
                    run.PeakTemperature = sensors.CpuTemperatureCelsius;
                // The threshold is inclusive, and once set the flag is never cleared for the rest
                // of the run.
                if (sensors.CpuTemperatureCelsius >= ThrottleTemperatureThresholdC)
                    run.ThrottleDetected = true;

                run.Record(sensors);
                progress?.Report(run.Snapshot(sensors));

                // Cancellation during the delay throws, and the catch below ends the loop, so the
                // task completes normally.
                await Task.Delay(SensorPollIntervalMs, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* run finished */ }
    }

    /// <summary>One monitor sample: where in the run, on which phase, and
    /// what the CPU was doing.</summary>
    private readonly record struct MonitorSample(
        CpuBenchmarkPhase Phase,
        double PhaseMs,
        long Units,
        double ClockMHz,
        double PowerWatts);

    /// <summary>Mutable progress + sensor state shared between worker threads and the monitor.</summary>
    private sealed class RunState
    {
        private readonly TimeSpan _duration;

        /// <summary>
        /// Units completed in the current phase; worker threads write it with Interlocked, and
        /// Begin resets it.
        /// </summary>
        private long _unitsInPhase;

        /// <summary>
        /// Counts across all phases and is never reset, so a wrong unit in any phase marks the run
        /// unverified.
        /// </summary>
        private int _wrongResults;

        /// <summary>
        /// Started at construction and never restarted, so it times the whole run, including phase
        /// switches.
        /// </summary>
        public System.Diagnostics.Stopwatch Total { get; } = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>Restarted at each phase boundary.</summary>
        public System.Diagnostics.Stopwatch PhaseClock { get; } = new();

        private readonly List<MonitorSample> _samples = new();

        public RunState(TimeSpan duration)
        {
            _duration = duration;
        }

        public CpuBenchmarkPhase Phase { get; private set; }
        public int PhaseUnits { get; private set; }

        /// <summary>Units whose prime count differed from <see cref="ExpectedPrimesPerUnit"/>.</summary>
        public int WrongResults => System.Threading.Volatile.Read(ref _wrongResults);

        public double PeakTemperature { get; set; }

        public bool ThrottleDetected { get; set; }

        public void Begin(CpuBenchmarkPhase phase, int units)
        {
            System.Threading.Interlocked.Exchange(ref _unitsInPhase, 0);
            PhaseUnits = units;
            Phase = phase;
            PhaseClock.Restart();
        }

        /// <summary>Adds one sample of the current reading.</summary>
        public void Record(SensorSnapshot sensors)
        {
            // Each sample stamps the current phase, the time on the phase clock and the units
            // done; MeanOf and EndToStartRateRatio later group samples by phase.
            var sample = new MonitorSample(
                Phase,
                PhaseClock.Elapsed.TotalMilliseconds,
                System.Threading.Interlocked.Read(ref _unitsInPhase),
                sensors.CpuClockMHz,
                sensors.CpuPackagePowerWatts);
            lock (_samples) _samples.Add(sample);
        }

        public List<MonitorSample> Samples()
        {
            // Returns a copy made under the lock, so callers can filter it without holding the
            // lock.
            lock (_samples) return _samples.ToList();
        }

        public void Complete(int primesFound)
        {
            System.Threading.Interlocked.Increment(ref _unitsInPhase);
            if (primesFound != ExpectedPrimesPerUnit)
                System.Threading.Interlocked.Increment(ref _wrongResults);
        }

        /// <summary>Progress for the live badge and gauges; safe from any thread.</summary>
        public CpuBenchmarkProgress Snapshot(SensorSnapshot sensors)
        {
            // Example: a multi-core phase at reference pace, 15000 units after 9752.5 ms, gives
            // 19505 / 30000 × 15000 / 9752.5 × 1000 = 1000. The sustained phase uses the
            // multi-core formula too.
            long units = System.Threading.Interlocked.Read(ref _unitsInPhase);
            double phaseMs = PhaseClock.Elapsed.TotalMilliseconds;
            bool single = Phase == CpuBenchmarkPhase.SingleCore;

            // Running estimate of the phase's score from the reference
            // machine's time per unit.
            double estimate = units > 0 && phaseMs > 0
                ? Math.Round(single
                    ? ReferenceSingleCoreMs / SingleCoreUnits * units / phaseMs * 100
                    : ReferenceMultiCoreMs / MultiCoreUnits * units / phaseMs * 1000, 0)
                : 0;

            // Example: 60 s into a 120 s run gives 0.5; a zero duration counts as complete.
            double overall = _duration.TotalSeconds > 0
                ? Total.Elapsed.TotalSeconds / _duration.TotalSeconds
                : 1.0;
            if (Phase != CpuBenchmarkPhase.Sustained)
                // Never reach 1 until the batch is done.
                overall = Math.Min(overall, 0.99);

            var progress = new CpuBenchmarkProgress
            {
                Phase = Phase,
                PhaseFraction = PhaseUnits > 0
                    ? Math.Clamp((double)units / PhaseUnits, 0.0, 1.0)
                    : null,
                CurrentScore = estimate,
                ElapsedSeconds = Total.Elapsed.TotalSeconds,
                OverallFraction = Math.Clamp(overall, 0.0, 1.0),
                CurrentTemperature = sensors.CpuTemperatureCelsius,
                CurrentLoadPercent = sensors.CpuLoadPercent,
                CurrentPowerWatts = sensors.CpuPackagePowerWatts,
                ThrottleDetected = ThrottleDetected,
            };
            return progress;
        }
    }
}

public interface IBenchmarkEngine
{
    Task<CpuBenchmarkResult> RunCpuStressTestAsync(
        TimeSpan duration,
        IProgress<CpuBenchmarkProgress> progress,
        CancellationToken cancellationToken);
}
