/*
 * Turns a finished benchmark report into upload payloads. Build makes the current submission with
 * one run per component whose run id the server has not already accepted. BuildLegacy makes a
 * schema-3 anonymous object that carries only the CPU result. Scores are withheld as null when the
 * CPU's prime counts were not verified or the GPU status is anything other than valid or
 * inconsistent. Free-text fields pass through Clean and timestamps through Iso. The machine's form
 * factor comes from one WMI query of chassis types and batteries, cached for the life of the
 * process.
 */
using System.Management;
using GallaVia.Models;
using GallaVia.ViewModels;

namespace GallaVia.Services;

/// <summary>
/// What a submission attempt resolved to.
/// </summary>
public sealed record BenchmarkUploadOutcome(
    bool Success,
    IReadOnlyList<string> AcceptedRunIds,
    bool UsedLegacyEndpoint,
    IReadOnlyList<BenchmarkRunResponseItem>? Results,
    string? Error)
{
    /// <summary>
    /// Results is an empty array rather than null, and AcceptedRunIds is empty, so a failure
    /// reports no accepted runs and no legacy use.
    /// </summary>
    public static BenchmarkUploadOutcome Failed(string error) =>
        new(false,
            Array.Empty<string>(),
            false,
            Array.Empty<BenchmarkRunResponseItem>(),
            error);
}

/// <summary>Builds the benchmark/runs payload from a finished report.</summary>
public static class BenchmarkUploadBuilder
{
    /// <summary>The wire name of a result status.</summary>
    public static string StatusName(BenchmarkResultStatus status) =>
        status switch
        {
            BenchmarkResultStatus.Valid => "valid",
            BenchmarkResultStatus.Invalid => "invalid",
            BenchmarkResultStatus.Incomplete => "incomplete",
            BenchmarkResultStatus.Inconsistent => "inconsistent",
            BenchmarkResultStatus.SuspectedInstability => "suspected-instability",
            _ => "not-tested"
        };

    /// <summary>
    /// Builds the submission from a finished report. Each component is sent only when it has its
    /// own result; <paramref name="alreadyUploaded"/> holds the run ids the server already
    /// accepted, so a retry does not submit a valid component twice. Returns null when there is
    /// nothing new to send.
    /// </summary>
    public static BenchmarkUploadPayload? Build(
        FinalBenchmarkReport report,
        string? deviceGrade,
        string appVersion,
        IReadOnlySet<string> alreadyUploaded,
        string formFactor)
    {
        // Runs are added CPU first, then GPU, so the list holds zero, one or two entries.
        var runs = new List<UploadRun>();
        // The property pattern matches only a non-null result that also has a non-null RunId, so a
        // result without a run id is never sent. For example, with alreadyUploaded = {"a"} and a
        // CPU run id of "a", a retry adds only the GPU run.
        if (report.CpuResult is { RunId: { } cpuId } cpu && !alreadyUploaded.Contains(cpuId))
            runs.Add(CpuRun(cpu));
        if (report.GpuResult is { RunId: { } gpuId } gpu && !alreadyUploaded.Contains(gpuId))
            runs.Add(GpuRun(gpu));
        // When both components are missing, lack a run id or were already accepted, no device or
        // health data is built at all.
        if (runs.Count == 0)
        {
            return null;
        }

        // Specs may be null; every read below uses ?., and Clean turns a null text into "" rather
        // than null.
        var specs = report.Specs;
        // Core and thread counts that are zero or missing become null. RAM is rounded to one
        // decimal (15.86 becomes 15.9). The GPU name prefers the adapter measured in the run over
        // the spec name. Os is the only text field where a cleaned "" is sent as null, and an
        // empty grade is likewise sent as null.
        return new BenchmarkUploadPayload
        {
            AppVersion = appVersion,
            Device = new UploadDevice
            {
                Manufacturer = Clean(specs?.Manufacturer),
                Model = Clean(specs?.Model),
                FormFactor = formFactor,
                CpuName = Clean(specs?.CpuName),
                CpuCores = specs?.CpuCores > 0 ? specs.CpuCores : null,
                CpuThreads = specs?.CpuThreads > 0 ? specs.CpuThreads : null,
                GpuName = Clean(report.GpuResult?.AdapterName ?? specs?.GpuName),
                RamGb = specs is { RamCapacityGB: > 0 }
                    ? Math.Round(specs.RamCapacityGB, 1)
                    : null,
                Os = Clean(specs?.OperatingSystem) is { Length: > 0 } os ? os : null
            },
            Health = new UploadHealth
            {
                Score = BenchmarkScoring.CalculateHealthScore(report),
                Grade = string.IsNullOrEmpty(deviceGrade) ? null : deviceGrade
            },
            Runs = runs
        };
    }

    /// <summary>
    /// Workload flags that keep a component out of the competitive ranking: battery power, a
    /// power-saving plan and background load.
    /// </summary>
    public static readonly IReadOnlySet<string> UnrankedFlags =
        new HashSet<string>(StringComparer.Ordinal) { "battery", "power-saver", "background-load" };

    /// <summary>
    /// Batch times and peak temperature of zero or less become null. The wrong-results count,
    /// background load and clock and power readings are sent whether or not the results were
    /// verified, so only the three scores are withheld.
    /// </summary>
    private static UploadRun CpuRun(CpuBenchmarkResult cpu) =>
        new()
        {
            RunId = cpu.RunId,
            Component = "cpu",
            ScoringVersion = cpu.ScoringVersion,
            Workload = "cpu-int-primes-v3",
            MeasuredAt = Iso(cpu.MeasuredAtUtc),
            Status = StatusName(cpu.Status),
            Flags = cpu.Flags.ToList(),
            Power = new UploadPower
            {
                Source = cpu.PowerSource,
                Plan = cpu.PowerPlan,
                Mode = cpu.WindowsPowerMode
            },
            Cpu = new UploadCpu
            {
                MultiMs = cpu.MultiCoreBatchMs > 0 ? cpu.MultiCoreBatchMs : null,
                SingleMs = cpu.SingleCoreBatchMs > 0 ? cpu.SingleCoreBatchMs : null,
                Threads = cpu.ThreadsUsed,
                // A wrong prime count leaves the reported score untrustworthy, so it is withheld.
                MultiScore = cpu.ResultsVerified ? cpu.Score : null,
                SingleScore = cpu.ResultsVerified ? cpu.SingleCoreScore : null,
                SustainedScore = cpu.ResultsVerified ? cpu.SustainedScore : null,
                WrongResults = cpu.WrongResults,
                BackgroundMultiPercent = cpu.MultiBackgroundCpuPercent,
                BackgroundSinglePercent = cpu.SingleBackgroundCpuPercent,
                RateRatio = cpu.MultiEndToStartRateRatio,
                MultiClockMHz = cpu.MultiMeanClockMHz,
                MultiPowerWatts = cpu.MultiMeanPowerWatts,
                SingleClockMHz = cpu.SingleMeanClockMHz,
                PeakTemperatureCelsius = cpu.PeakTemperatureCelsius > 0
                    ? cpu.PeakTemperatureCelsius
                    : null
            }
        };

    private static UploadRun GpuRun(GpuBenchmarkResult gpu)
    {
        // Only Valid and Inconsistent runs carry the median pass time, spread and score. Invalid,
        // Incomplete, SuspectedInstability and untested runs send null for those three but still
        // send every per-pass time and the frame count.
        var scored = gpu.Status is BenchmarkResultStatus.Valid or BenchmarkResultStatus.Inconsistent;
        // Vendor and device ids go out as at least four uppercase hex digits in the invariant
        // culture (255 becomes "00FF"). Render is written as render size ">" output size, for
        // example "1280x720>2560x1440", and is sent only when a render width was recorded. VRAM,
        // 1% low FPS and warm-up seconds of zero or less become null.
        return new UploadRun
        {
            RunId = gpu.RunId,
            Component = "gpu",
            ScoringVersion = gpu.EffectiveScoringVersion,
            Workload = "gpu-mandelbulb-raymarch-v4",
            MeasuredAt = Iso(gpu.MeasuredAtUtc),
            Status = StatusName(gpu.Status),
            Flags = gpu.Flags.ToList(),
            Power = new UploadPower
            {
                Source = gpu.PowerSource,
                Plan = gpu.PowerPlan,
                Mode = gpu.WindowsPowerMode
            },
            Gpu = new UploadGpu
            {
                Adapter = Clean(gpu.AdapterName),
                VendorId = gpu.AdapterVendorId > 0
                    ? gpu.AdapterVendorId.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)
                    : null,
                DeviceId = gpu.AdapterDeviceId > 0
                    ? gpu.AdapterDeviceId.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)
                    : null,
                Driver = gpu.DriverVersion,
                VramGb = gpu.DedicatedVideoMemoryGB > 0 ? gpu.DedicatedVideoMemoryGB : null,
                PassMs = gpu.PassFrameMs.ToList(),
                MedianPassMs = scored ? gpu.MedianPassFrameMs : null,
                SpreadPercent = scored ? gpu.PassSpreadPercent : null,
                Frames = gpu.TotalFramesRendered,
                Render = gpu.RenderWidth > 0
                    ? $"{gpu.RenderWidth}x{gpu.RenderHeight}>{gpu.OutputWidth}x{gpu.OutputHeight}"
                    : null,
                Score = scored ? gpu.Score : null,
                TimestampMeanMs = gpu.TimestampMeanFrameMs,
                BusyShare = gpu.GpuBusyShare,
                OnePercentLowFps = gpu.OnePercentLowFps > 0 ? gpu.OnePercentLowFps : null,
                WarmUpSeconds = gpu.WarmUpSeconds > 0 ? gpu.WarmUpSeconds : null,
                WarmUpEndedBy = gpu.WarmUpEndedBy,
                SustainedMs = gpu.SustainedAverageFrameTimeMs,
                ClockMHz = gpu.ScoredClockMHz,
                PowerWatts = gpu.ScoredPowerWatts,
                PowerLimitWatts = gpu.ScoredPowerLimitWatts,
                MaxPowerLimitWatts = gpu.MaxPowerLimitWatts,
                FullPerformanceShare = gpu.FullPerformanceShare,
                PeakTemperatureCelsius = gpu.PeakTemperatureCelsius,
                IncompleteReason = gpu.IncompleteReason
            }
        };
    }

    /// <summary>
    /// The schema-3 row for the legacy endpoint. Only a valid CPU result without an unranked
    /// flag is sent; otherwise null.
    /// </summary>
    public static object? BuildLegacy(FinalBenchmarkReport report, string? deviceGrade) =>
        report.CpuResult is not { Status: BenchmarkResultStatus.Valid } cpu
                || cpu.Flags.Any(UnrankedFlags.Contains)
            ? null
            : new
            {
                benchmark_version = 3,
                device_manufacturer = Clean(report.Specs?.Manufacturer),
                device_model = Clean(report.Specs?.Model),
                cpu_name = Clean(report.Specs?.CpuName),
                gpu_name = Clean(report.GpuResult?.AdapterName ?? report.Specs?.GpuName),
                ram_gb = report.Specs?.RamCapacityGB ?? 0,
                cpu_multi_score = cpu.Score,
                cpu_single_score = cpu.SingleCoreScore,
                gpu_score = 0,
                overall_score = report.OverallScore,
                device_grade = deviceGrade ?? string.Empty
            };

    /// <summary>
    /// Null, blank or "Unknown" (in any letter case) all become "", and everything else is trimmed.
    /// The declared return type is nullable, but this never returns null.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            ? ""
            : value.Trim();

    /// <summary>
    /// A null time stays null. Any other value is converted to UTC, treating a local or unspecified
    /// kind as local time, then written with a literal Z and whole seconds, so fractional seconds
    /// are dropped.
    /// </summary>
    private static string? Iso(DateTime? utc) =>
        utc?.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// What the current machine is; the wire vocabulary is fixed as "desktop", "laptop" and
    /// "unknown".
    /// </summary>
    public static string FormFactor => CachedFormFactor.Value;

    /// <summary>
    /// Chassis types that describe portable hardware: portable, laptop, notebook, handheld,
    /// sub-notebook, tablet, convertible and detachable.
    /// </summary>
    private static readonly int[] PortableChassisTypes =
        [8, 9, 10, 11, 14, 30, 31, 32];

    /// <summary>
    /// Chassis types that describe stationary hardware: desktop, low-profile desktop, pizza box,
    /// mini tower, tower, all-in-one, space-saving, lunch box, mini PC and stick PC.
    /// </summary>
    private static readonly int[] StationaryChassisTypes =
        [3, 4, 5, 6, 7, 13, 15, 16, 35, 36];

    /// <summary>
    /// A portable chassis type means a laptop. A stationary one means a desktop, unless a battery
    /// is present, which leaves it unknown. With neither, a battery means a laptop.
    /// </summary>
    public static string FormFactorFromChassis(IEnumerable<int> chassisTypes, bool hasBattery)
    {
        // The input is materialized once because it is scanned up to twice below.
        var types = chassisTypes.ToList();
        // A portable type wins even when stationary types are also listed, so [3, 10] gives
        // "laptop".
        if (types.Any(t => PortableChassisTypes.Contains(t)))
        {
            return "laptop";
        }

        if (types.Any(t => StationaryChassisTypes.Contains(t)))
        {
            // A stationary chassis that reports a battery is contradictory, so it is left as
            // "unknown" rather than forced either way.
            return hasBattery ? "unknown" : "desktop";
        }

        // When no type is recognized, including an empty list, battery presence alone decides:
        // true gives "laptop", and false gives "unknown".
        return hasBattery ? "laptop" : "unknown";
    }

    /// <summary>
    /// Lazy's default thread-safe mode runs DetectFormFactor at most once, on the first read of
    /// FormFactor. DetectFormFactor catches every exception, so a failed query is cached as
    /// "unknown" for the rest of the process.
    /// </summary>
    private static readonly Lazy<string> CachedFormFactor = new(DetectFormFactor);

    private static string DetectFormFactor()
    {
        try
        {
            var chassisTypes = new List<int>();
            // Chassis types from every enclosure instance are merged into one list before
            // classification.
            using (var searcher = new ManagementObjectSearcher(
                       "SELECT ChassisTypes FROM Win32_SystemEnclosure"))
            using (var enclosures = searcher.Get())
            {
                foreach (var obj in enclosures)
                {
                    // WMI exposes ChassisTypes as a uint16 array, and an instance whose value is
                    // not that shape (such as null) adds nothing.
                    if (obj["ChassisTypes"] is ushort[] values)
                    {
                        chassisTypes.AddRange(values.Select(v => (int)v));
                    }

                    // Each management object is disposed right after its value is read, while the
                    // loop is still running.
                    obj.Dispose();
                }
            }

            var hasBattery = false;
            using (var searcher = new ManagementObjectSearcher(
                       "SELECT DeviceID FROM Win32_Battery"))
            using (var batteries = searcher.Get())
            {
                // Any Win32_Battery instance at all counts as having a battery; the query fetches
                // only DeviceID because nothing else is needed.
                hasBattery = batteries.Count > 0;
            }

            // Classification itself is kept free of WMI calls, so FormFactorFromChassis can be
            // called with any chassis list and battery flag.
            return FormFactorFromChassis(chassisTypes, hasBattery);
        }
        catch (Exception)
        {
            // A machine that refuses the query is reported as unknown, never as a guess.
            return "unknown";
        }
    }
}
