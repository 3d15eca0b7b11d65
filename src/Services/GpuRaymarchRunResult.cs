/*
 * Carries everything one raymarch benchmark run produced, from adapter identity and setup timings
 * through warm-up and measurement logs to telemetry and power snapshots. Properties are init-only
 * and set once when the result is built. The only computed members are MeanFrameMs, which mirrors
 * the pass median, and ScoredTelemetry, which summarises the measurement-stage samples on demand.
 * The lists default to empty rather than null, so they can be enumerated without checks.
 */
using System.Collections.Generic;
using System.Linq;
using GallaVia.Helpers;

namespace GallaVia.Services;

/// <summary>
/// Result of one raymarch GPU benchmark run.
/// </summary>
public sealed class GpuRaymarchRunResult
{
    /// <summary>
    /// Required, so a result cannot be built without an adapter name; every other property may be
    /// left at its default.
    /// </summary>
    public required string AdapterName { get; init; }
    public double DedicatedVideoMemoryGB { get; init; }
    public uint AdapterVendorId { get; init; }
    public uint AdapterDeviceId { get; init; }
    public uint AdapterSubsystemId { get; init; }
    public uint AdapterRevision { get; init; }
    /// <summary>
    /// Identity and driver strings stay null when not set, unlike the numeric adapter fields, which
    /// fall back to zero.
    /// </summary>
    public string? AdapterLuid { get; init; }
    public string? DriverVersion { get; init; }
    public string? FeatureLevel { get; init; }
    /// <summary>
    /// Output and internal sizes are separate properties, and nothing in this class ties one to the
    /// other.
    /// </summary>
    public int OutputWidth { get; init; }
    public int OutputHeight { get; init; }
    public int InternalWidth { get; init; }
    public int InternalHeight { get; init; }
    public int SamplesPerPixel { get; init; }
    /// <summary>
    /// Setup timings default to zero when not set, so a zero here cannot be told apart from a step
    /// that was never timed.
    /// </summary>
    public double DeviceCreateMs { get; init; }
    public double ShaderCompileMs { get; init; }
    public double FirstFrameMs { get; init; }

    /// <summary>
    /// The gating signal, and the median of <see cref="PassFrameMs"/>.
    /// </summary>
    public double MedianPassFrameMs { get; init; }

    /// <summary>
    /// How far apart the passes are, in percent of the median. Reported, never
    /// folded in.
    /// </summary>
    public double PassSpreadPercent { get; init; }

    /// <summary>
    /// The frame time the result reports as its mean: the pass median.
    /// </summary>
    public double MeanFrameMs => MedianPassFrameMs;

    /// <summary>
    /// WorkloadFrames, SustainedFrames and WarmUpFrames are stored counts; this class does not
    /// check them against the lengths of the frame logs or lists.
    /// </summary>
    public int WorkloadFrames { get; init; }

    /// <summary>
    /// Total measured time across the measurement phase. The score path uses
    /// <see cref="SustainedMeanFrameMs"/>.
    /// </summary>
    public double MeasuredTotalMs { get; init; }

    /// <summary>
    /// True when every per-pass median carried DX11 disjoint GPU timestamps.
    /// False on a virtual, RDP, or mobile adapter that does not expose them —
    /// that is a reason the number cannot be claimed, not a benchmark failure.
    /// </summary>
    public bool TimestampsSupported { get; init; }

    /// <summary>GPU timer frequency in Hz. Null when timestamps were unavailable.</summary>
    public double? GpuTimerFrequencyHz { get; init; }

    /// <summary>
    /// Mean frame work in hardware milliseconds. Null when timestamps were
    /// unavailable. Reported alongside, never instead of, the wall median.
    /// </summary>
    public double? TimestampMeanFrameMs { get; set; }

    /// <summary>
    /// GPU-busy share of wall time: Σ timestamp work ÷ per-frame wall time. Below
    /// 1.0 means the host left the queue idle between frames, which is
    /// presentation cost rather than shader cost.
    /// </summary>
    public double? GpuBusyShare { get; set; }

    /// <summary>
    /// Mean sustained wall per frame, reported alongside the pass median
    /// (<see cref="MedianPassFrameMs"/>). Null means no sustained measurement
    /// was completed.
    /// </summary>
    public double? SustainedMeanFrameMs { get; set; }

    public int SustainedFrames { get; set; }
    public double TotalSeconds { get; set; }
    public int WarmUpFrames { get; init; }
    public double WarmUpSeconds { get; init; }

    /// <summary>
    /// Whether the benchmark gathered its full work budget. False means the GPU or
    /// the driver stopped first — a TDR that killed the device, or the wall budget
    /// expiring mid-run on a card too slow for the adaptive governor. The figures
    /// are real but come from a truncated pass, and everything downstream must say
    /// so instead of presenting them as a completed benchmark.
    /// </summary>
    public bool Complete { get; init; }

    /// <summary>
    /// Why the run stopped short of its work budget, for the report. Null when it
    /// did not.
    /// </summary>
    public string? IncompleteReason { get; init; }

    /// <summary>
    /// These stay null when not set, and a consumer should treat null as unknown rather than as
    /// zero.
    /// </summary>
    public string? TelemetrySource { get; set; }
    public double? MaxGraphicsClockMHz { get; set; }
    public double? DefaultPowerLimitWatts { get; set; }
    public double? MaxPowerLimitWatts { get; set; }

    /// <summary>
    /// What ended the warm-up phase, reported verbatim so a reader can tell a
    /// converged window from a ceiling-exit one without re-deriving it from the
    /// pass log.
    /// </summary>
    public string WarmUpEndedBy { get; init; } = "";

    /// <summary>
    /// One wall median per warm-up pass. The spread across these is how a reader
    /// sees whether the mode was reached: a still-falling curve means it wasn't.
    /// </summary>
    public IReadOnlyList<double> WarmUpPassFrameMs { get; init; } = [];

    /// <summary>
    /// Every warm-up frame in dispatch order with its timing. Compared against
    /// <see cref="MeasuredFrameLog"/> downstream.
    /// </summary>
    public IReadOnlyList<GpuFrameTiming> WarmUpFrameLog { get; init; } = [];

    /// <summary>
    /// One wall median per measurement pass. The gate and the reported spread
    /// are computed from this, so a single pass that caught a context switch or
    /// a co-tenant bumping the clock biases neither of them.
    /// </summary>
    public IReadOnlyList<double> PassFrameMs { get; init; } = [];

    /// <summary>
    /// Per-frame log of the measurement phase. Use
    /// <see cref="GpuFrameTiming.WallMs" /> and <see cref="GpuFrameTiming.GpuMs" /> together
    /// to compute the per-frame busy ratio that tells
    /// you whether the slow tail was frames the GPU spent mostly idle (host,
    /// queue, or present latency) versus frames where it was genuinely doing
    /// tracing work. Empty when the run aborted before the measurement phase.
    /// </summary>
    public IReadOnlyList<GpuFrameTiming> MeasuredFrameLog { get; init; } = [];

    /// <summary>
    /// Measured frame times in milliseconds, kept so a reading that folds a
    /// slow tail frame back in is reproducible without another run.
    /// </summary>
    public IReadOnlyList<double> MeasuredFrameTimesMs { get; init; } = [];


    /// <summary>
    /// Each entry pairs an interval length in seconds with the mean frame time over it and the
    /// number of samples behind that mean, so a reader can judge how much each point rests on.
    /// </summary>
    public IReadOnlyList<(double IntervalSeconds, double MeanFrameMs, int Samples)> SustainedCurve { get; set; } = [];
    public IReadOnlyList<GpuTelemetrySample> Telemetry { get; set; } = [];
    /// <summary>
    /// The start and end power snapshots are set independently, so a comparison between them needs
    /// both to be present.
    /// </summary>
    public GallaVia.Helpers.PowerStatusSnapshot? PowerAtStart { get; set; }
    public GallaVia.Helpers.PowerStatusSnapshot? PowerAtEnd { get; set; }

    /// <summary>
    /// Recomputed on each access by filtering Telemetry to the Measuring stage, so samples from
    /// other stages never enter the scored summary. It is null when no sample carries that stage,
    /// because From returns null for an empty input.
    /// </summary>
    public GpuStageTelemetry? ScoredTelemetry
        => GpuStageTelemetry.From(Telemetry.Where(t => t.Stage == GpuBenchmarkStage.Measuring));
}
