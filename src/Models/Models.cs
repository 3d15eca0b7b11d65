/*
 * Defines the data shapes passed between the benchmark screens, the points API and persisted
 * sessions. The API responses and the session use snake_case JSON names. The live progress objects
 * compute their percentages from elapsed time or a phase fraction. The result objects store
 * measurements, and some derive their score from counts of logged issues. A BenchmarkSession maps
 * planned and completed step IDs to test modules through TestPlans so a run can resume, and
 * DeviceProfile reduces SystemSpecs to short one-line strings, where any blank or placeholder
 * value becomes null and is left out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GallaVia.Models;

/// <summary>
/// Balance returned by the points API; the attributes map each snake_case key onto its property.
/// </summary>
public class UserPointsResponse {
    [JsonPropertyName("points")]
    public int Points { get; set; }

    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("exempt_from_points")]
    public bool ExemptFromPoints { get; set; }
}

/// <summary>
/// Token has no initializer, so it stays null when the response lacks a "token" key.
/// </summary>
public class TokenExchangeResponse {
    [JsonPropertyName("token")]
    public string Token { get; set; }
}

/// <summary>
/// Reply to a deduction request; Message defaults to empty rather than null when the key is absent.
/// </summary>
public class DeductPointsResponse {
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("remaining_points")]
    public int RemainingPoints { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

// --- LIVE PROGRESS & RESULTS MODELS ---

public class CpuBenchmarkProgress {
    /// <summary>
    /// Phase is the only input to IsSingleCorePhase and IsSustainedPhase below.
    /// </summary>
    public CpuBenchmarkPhase Phase { get; set; }
    /// <summary>0..1 progress of the current phase, or null = indeterminate.</summary>
    public double? PhaseFraction { get; set; }

    public double CurrentScore { get; set; }
    public double ElapsedSeconds { get; set; }    // Live seconds counter
    public double OverallFraction { get; set; }   // 0..1 across all phases
    public double CurrentTemperature { get; set; }  // Live CPU die temp, °C (0 if unavailable)
    public double CurrentLoadPercent { get; set; }  // Live CPU package load, 0-100
    public double CurrentPowerWatts { get; set; }   // Live package power, W (0 if unavailable)
    public bool ThrottleDetected { get; set; }
    public bool IsSingleCorePhase => Phase == CpuBenchmarkPhase.SingleCore;
    public bool IsSustainedPhase => Phase == CpuBenchmarkPhase.Sustained;
    /// <summary>
    /// A plain scale of OverallFraction with no clamping, so 0.42 gives 42.0.
    /// </summary>
    public double PercentComplete => OverallFraction * 100.0;
}

public class CpuBenchmarkResult {
    /// <summary>
    /// Stays 0 when the value is absent; unlike the GPU result, there is no fallback version here.
    /// </summary>
    public int ScoringVersion { get; set; }

    public double DurationSeconds { get; set; }
    public double PeakTemperatureCelsius { get; set; }
    public bool ThermalThrottleDetected { get; set; }
    public int ThreadsUsed { get; set; }
    public double MultiCoreBatchMs { get; set; }
    public double SingleCoreBatchMs { get; set; }
    public double Score { get; set; }
    public double SingleCoreScore { get; set; }
    public double? SustainedScore { get; set; }
    public double ReferenceMultiCoreMs { get; set; }
    public double ReferenceSingleCoreMs { get; set; }

    // Self-verification of the computed results. A failure means `Score` is suspect.
    // Distinct from ThermalThrottleDetected.
    public bool ResultsVerified { get; set; }
    public int WrongResults { get; set; }

    // Server-stamped attestation (null when the Weldavan API couldn't be reached).
    public string RunId { get; set; }
    public System.DateTime? MeasuredAtUtc { get; set; }

    /// <summary>
    /// Computed on every read from ResultsVerified alone; WrongResults and ThermalThrottleDetected
    /// do not change it.
    /// </summary>
    public BenchmarkResultStatus Status
        => ResultsVerified ? BenchmarkResultStatus.Valid : BenchmarkResultStatus.SuspectedInstability;

    public double? MultiBackgroundCpuPercent { get; set; }
    public double? SingleBackgroundCpuPercent { get; set; }

    public double? MultiEndToStartRateRatio { get; set; }

    public double? MultiMeanClockMHz { get; set; }
    public double? MultiMeanPowerWatts { get; set; }
    public double? SingleMeanClockMHz { get; set; }

    public string PowerSource { get; set; }
    public string PowerPlan { get; set; }
    public string WindowsPowerMode { get; set; }

    /// <summary>Flags that don't invalidate the score but qualify its interpretation.</summary>
    public List<string> Flags { get; set; } = new List<string>();
}

public class GpuBenchmarkProgress {
    public double ElapsedSeconds { get; set; }
    public double TotalDurationSeconds { get; set; }
    public double CurrentFps { get; set; }
    public double CurrentFrameMs { get; set; }
    public double CurrentScore { get; set; }
    public double CurrentTemperature { get; set; }  // Live GPU core temp, °C (0 if unavailable)
    public double CurrentLoadPercent { get; set; }  // Live GPU core load, 0-100
    public double CurrentPowerWatts { get; set; }   // Live GPU package power, W (0 if unavailable)
    /// <summary>
    /// Clamped to 100, and 0 when the total is not positive, which avoids a division by zero: 45 of
    /// 60 s gives 75, and 70 of 60 s gives 100.
    /// </summary>
    public double PercentComplete => TotalDurationSeconds > 0 ? System.Math.Min(100, (ElapsedSeconds / TotalDurationSeconds) * 100) : 0;
}

public class GpuBenchmarkResult {
    public double AverageFps { get; set; }
    public double MinFps { get; set; }
    public double MaxFps { get; set; }
    public double AverageFrameTimeMs { get; set; }
    public double OnePercentLowFps { get; set; }
    public int TotalFramesRendered { get; set; }
    public double DurationSeconds { get; set; }
    public double Score { get; set; }

    public string AdapterName { get; set; }
    public double DedicatedVideoMemoryGB { get; set; }
    public int RenderWidth { get; set; }
    public int RenderHeight { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public int SamplesPerPixel { get; set; }
    public double ReferenceFrameMs { get; set; }
    public double? SustainedScore { get; set; }
    public double? SustainedAverageFrameTimeMs { get; set; }
    /// <summary>
    /// Older stored results deserialize with 0 here, which EffectiveScoringVersion replaces with a
    /// default.
    /// </summary>
    public int ScoringVersion { get; set; }

    /// <summary>Results that predate ScoringVersion are treated as version 3.</summary>
    public int EffectiveScoringVersion
        => ScoringVersion != 0 ? ScoringVersion : 3;

    // Server-stamped attestation (null when offline or before the server responds).
    public string RunId { get; set; }
    public System.DateTime? MeasuredAtUtc { get; set; }

    public string IncompleteReason { get; set; }
    public double MedianPassFrameMs { get; set; }
    public double PassSpreadPercent { get; set; }
    public List<double> PassFrameMs { get; set; } = new List<double>();
    public int WorkloadFrames { get; set; }
    public double WarmUpSeconds { get; set; }
    public string WarmUpEndedBy { get; set; }
    public double? TimestampMeanFrameMs { get; set; }
    public double? GpuBusyShare { get; set; }
    public string DriverVersion { get; set; }
    public uint AdapterVendorId { get; set; }
    public uint AdapterDeviceId { get; set; }
    public string PowerSource { get; set; }
    public string PowerPlan { get; set; }
    public string WindowsPowerMode { get; set; }
    public double? ScoredClockMHz { get; set; }
    public double? ScoredPowerWatts { get; set; }
    public double? ScoredPowerLimitWatts { get; set; }
    public double? MaxPowerLimitWatts { get; set; }
    public double? PeakTemperatureCelsius { get; set; }

    public double? FullPerformanceShare { get; set; }

    /// <summary>
    /// Unlike CpuBenchmarkResult, this status is stored, not derived, and starts as Valid until a
    /// caller changes it.
    /// </summary>
    public BenchmarkResultStatus Status { get; set; } = BenchmarkResultStatus.Valid;

    public List<string> Flags { get; set; } = new List<string>();
}

public class MemoryTestProgress {
    public double ElapsedSeconds { get; set; }
    public double TotalDurationSeconds { get; set; }
    public string CurrentPhase { get; set; } = string.Empty;
    /// <summary>
    /// Same clamping as the GPU progress: it is capped at 100 and is 0 while the total duration is
    /// unset.
    /// </summary>
    public double PercentComplete => TotalDurationSeconds > 0 ? System.Math.Min(100, (ElapsedSeconds / TotalDurationSeconds) * 100) : 0;
}

public class MemoryTestResult {
    public long TestedBytes { get; set; }
    public double AverageWriteThroughputMBps { get; set; }
    public double AverageReadThroughputMBps { get; set; }
    public long ErrorsDetected { get; set; }
    public bool Passed { get; set; }
    public double DurationSeconds { get; set; }
}

public class BatteryHealthResult {
    public bool BatteryPresent { get; set; }          // false on desktops / servers → health is N/A there
    public int DesignCapacityMwh { get; set; }
    public int FullChargeCapacityMwh { get; set; }
    public double HealthPercent { get; set; }
    public double DischargeRateWatts { get; set; }
    public int CurrentChargePercent { get; set; }
    public bool IsCharging { get; set; }
    public bool IsPluggedIn { get; set; }
    public int CycleCount { get; set; }

    public List<string> Issues { get; set; } = new();
    /// <summary>
    /// Ten points per logged issue, with the score floored at zero: 3 issues give 70, and 12 issues
    /// give 0 rather than -20.
    /// </summary>
    public int PointsDeducted => Issues.Count * 10;
    public int Score => System.Math.Max(0, 100 - PointsDeducted);
    /// <summary>
    /// A HealthPercent of 0 counts as no reading and is not flagged; 49.9 needs service, and 50
    /// does not.
    /// </summary>
    public bool NeedsService => HealthPercent > 0 && HealthPercent < 50;
}

public class DisplayTestResult {
    // Each issue the tech logs against the panel (dead pixels, backlight bleed, …) is -10.
    public List<string> Issues { get; set; } = new();
    /// <summary>
    /// Same scheme as the battery result: 4 issues give 60, and 11 or more give 0.
    /// </summary>
    public int PointsDeducted => Issues.Count * 10;
    public int Score => System.Math.Max(0, 100 - PointsDeducted);
}

public class KeyboardTestResult {
    public int TotalKeysChecked { get; set; }

    // Missing and double-pressed keys are each -2; skipped keys don't count against the grade.
    public List<string> MissingKeys { get; set; } = new();
    public List<string> DoublePressedKeys { get; set; } = new();
    public List<string> SkippedKeys { get; set; } = new();
    public List<string> TouchpadEdges { get; set; } = new();
    public string TouchpadMode { get; set; }

    /// <summary>
    /// Only missing and double-pressed keys count; TouchpadEdges and SkippedKeys do not. For
    /// example, 3 missing and 2 doubled keys deduct 10 and score 90, and 50 or more faults score 0.
    /// </summary>
    public int PointsDeducted => (MissingKeys.Count + DoublePressedKeys.Count) * 2;
    public int Score => System.Math.Max(0, 100 - PointsDeducted);

    /// <summary>
    /// These text properties join a list with ", " for display and show "None" when it is empty.
    /// </summary>
    public string MissingKeysText => MissingKeys.Count > 0 ? string.Join(", ", MissingKeys) : "None";
    public string DoublePressedKeysText => DoublePressedKeys.Count > 0 ? string.Join(", ", DoublePressedKeys) : "None";
    public string SkippedKeysText => SkippedKeys.Count > 0 ? string.Join(", ", SkippedKeys) : "None";
}

/// <summary>
/// Aggregates every test's outcome for one run; BenchmarkSession.Start fills only Specs, and the
/// remaining fields are assigned as tests finish.
/// </summary>
public class FinalBenchmarkReport {
    public SystemSpecs Specs { get; set; }

    public CpuBenchmarkResult CpuResult { get; set; }
    public GpuBenchmarkResult GpuResult { get; set; }
    public MemoryTestResult MemoryResult { get; set; }
    public BatteryHealthResult BatteryResult { get; set; }

    // Manual tests (null when the technician skipped the corresponding screen)
    public DisplayTestResult DisplayResult { get; set; }
    public KeyboardTestResult KeyboardResult { get; set; }

    // --- PASS/FAIL FLAGS FOR INDIVIDUAL COMPONENTS ---
    // null means the technician explicitly bypassed the optional test.
    public bool? DisplayPassed { get; set; }
    public bool? AudioPassed { get; set; }
    public bool? MicCameraPassed { get; set; }
    /// <summary>
    /// A plain flag kept separately from the nullable MicCameraPassed.
    /// </summary>
    public bool CameraBypassed { get; set; }
    public bool? InputPassed { get; set; }

    public DriveHealthReport DriveHealth { get; set; }
    public string PeripheralStatus { get; set; }

    /// <summary>
    /// Stored as given; nothing in this class derives it from the component scores.
    /// </summary>
    public double OverallScore { get; set; }
    /// <summary>
    /// Set to the time the object is constructed; deserialization overwrites it when the JSON
    /// carries a value.
    /// </summary>
    public System.DateTime CompletedAtUtc { get; set; } = System.DateTime.UtcNow;
}

/// <summary>
/// Persisted state of a multi-step run, serialized with the snake_case names below so an unfinished
/// plan can resume.
/// </summary>
public sealed class BenchmarkSession {
    public const string PeripheralBypassedStatus = "N/A (Bypassed by User)";

    [JsonPropertyName("in_progress")]
    public string InProgress { get; set; }

    [JsonPropertyName("peripheral_status")]
    public string PeripheralStatus { get; set; }

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// A fresh GUID in "N" format, 32 hex digits without hyphens, for each new session; a loaded
    /// session keeps its stored ID.
    /// </summary>
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = System.Guid.NewGuid().ToString("N");

    [JsonPropertyName("device_info")]
    public SessionDeviceInfo DeviceInfo { get; set; } = new SessionDeviceInfo();

    /// <summary>
    /// Start writes "full" or "single" here from its isFullTest argument.
    /// </summary>
    [JsonPropertyName("paid_test_type")]
    public string PaidTestType { get; set; } = "single";

    [JsonPropertyName("planned_steps")]
    public List<string> PlannedSteps { get; set; } = new();

    /// <summary>
    /// Holds step IDs compared with TestPlans.StepId in RemainingModules; since Contains is used, a
    /// duplicate entry has no extra effect.
    /// </summary>
    [JsonPropertyName("completed_steps")]
    public List<string> CompletedSteps { get; set; } = new();

    [JsonPropertyName("step_status")]
    public Dictionary<string, string> StepStatus { get; set; } = new();

    /// <summary>
    /// Values are nullable so a step can hold an entry without a numeric score.
    /// </summary>
    [JsonPropertyName("scores")]
    public Dictionary<string, double?> Scores { get; set; } = new();

    [JsonPropertyName("results")]
    public FinalBenchmarkReport Results { get; set; } = new();

    [JsonPropertyName("started_at")]
    public System.DateTime StartedAtUtc { get; set; } = System.DateTime.UtcNow;

    /// <summary>
    /// Initialized at construction like StartedAtUtc; nothing in this class refreshes it later.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public System.DateTime TimestampUtc { get; set; } = System.DateTime.UtcNow;

    /// <summary>Steps the running build doesn't know are skipped (forward compatibility).</summary>
    [JsonIgnore]
    public IEnumerable<TestModule> PlannedModules =>
        PlannedSteps.Select(TestPlans.FromStepId).Where(m => m.HasValue).Select(m => m.Value);

    /// <summary>
    /// Recomputed on each enumeration and kept in PlannedSteps order, so a module counts as done as
    /// soon as its step ID is added to CompletedSteps.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<TestModule> RemainingModules =>
        PlannedModules.Where(m => !CompletedSteps.Contains(TestPlans.StepId(m)));

    /// <summary>
    /// Enumerates RemainingModules only as far as the first element.
    /// </summary>
    [JsonIgnore]
    public bool HasRemainingSteps => RemainingModules.Any();

    /// <summary>
    /// Creates a new session with a new SessionId and current timestamps, converts the plan to step
    /// IDs, and seeds Results with the same specs used for DeviceInfo; isFullTest only sets
    /// PaidTestType.
    /// </summary>
    public static BenchmarkSession Start(
        SystemSpecs specs, IEnumerable<TestModule> plan, bool isFullTest) {
        return new BenchmarkSession {
            DeviceInfo = SessionDeviceInfo.From(specs),
            PaidTestType = isFullTest ? "full" : "single",
            PlannedSteps = plan.Select(TestPlans.StepId).ToList(),
            Results = new FinalBenchmarkReport { Specs = specs },
        };
    }
}

public sealed class SessionDeviceInfo {
    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; set; } = string.Empty;

    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("cpu")]
    public string Cpu { get; set; } = string.Empty;

    [JsonPropertyName("gpu")]
    public string Gpu { get; set; } = string.Empty;

    [JsonPropertyName("ram_gb")]
    public double RamGB { get; set; }

    /// <summary>
    /// Copies the five spec strings and the RAM size as they are, so a null in the specs replaces
    /// the empty-string default.
    /// </summary>
    public static SessionDeviceInfo From(SystemSpecs specs) => new SessionDeviceInfo {
        Manufacturer = specs.Manufacturer,
        Model = specs.Model,
        Cpu = specs.CpuName,
        Gpu = specs.GpuName,
        RamGB = specs.RamCapacityGB
    };

    /// <summary>Resume guard: a persisted session may only ride with the same machine.
    /// Model alone isn't enough — one model ships with several CPUs.</summary>
    public bool Matches(SystemSpecs specs) =>
        string.Equals(Model?.Trim(), specs.Model?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Cpu?.Trim(), specs.CpuName?.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>The hardware fingerprint submitted with every completed test.
/// Every field is formatted and validated before it is sent; anything unknown
/// simply isn't sent.</summary>
public sealed class DeviceProfile {
    /// <summary>
    /// Clean cuts longer values to 119 characters plus an ellipsis, so a field never exceeds 120
    /// characters.
    /// </summary>
    private const int MaxFieldLength = 120;
    /// <summary>
    /// Order matters: TrimVendorSuffix removes only the first match and stops. That is why
    /// "COMPUTER INC" comes before "Inc" and "Computer Corporation" comes before "Corporation", so
    /// the longer suffix wins.
    /// </summary>
    private static readonly string[] VendorSuffixes = new[] {
        "COMPUTER INC", "COMPUTER INC.", "Computer Corporation", "Corporation", "Corp",
        "Co., Ltd", "Co. Ltd", "Company", "Incorporated", "Inc", "Ltd", "LLC", "GmbH",
    };

    // Serial numbers, UUIDs and MAC addresses are deliberately not part of this profile.
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Name { get; init; }

    [JsonPropertyName("cpu")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Cpu { get; init; }

    [JsonPropertyName("gpu")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Gpu { get; init; }

    [JsonPropertyName("ram")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Ram { get; init; }

    [JsonPropertyName("storage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Storage { get; init; }

    [JsonPropertyName("motherboard")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Motherboard { get; init; }

    [JsonPropertyName("display")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Display { get; init; }

    [JsonPropertyName("os")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Os { get; init; }

    /// <summary>
    /// True when at least one field survived Clean, meaning the profile would serialize to
    /// something other than an empty object.
    /// </summary>
    [JsonIgnore]
    public bool HasAnything =>
        Name != null || Cpu != null || Gpu != null || Ram != null ||
        Storage != null || Motherboard != null || Display != null || Os != null;

    /// <summary>
    /// Each field is built from SystemSpecs and passed through Clean last, so placeholder or blank
    /// values end up null and are omitted from the JSON.
    /// </summary>
    public static DeviceProfile FromSpecs(SystemSpecs specs) {
        var cpu = specs.CpuName;
        // Core and thread counts are appended only to a known CPU name with a positive core count:
        // 8 cores and 16 threads add " (8C/16T)".
        var counts = cpu != null && IsKnown(cpu) && specs.CpuCores > 0
            ? cpu + $" ({Number(specs.CpuCores)}C/{Number(specs.CpuThreads)}T)"
            : cpu;

        // GPU memory is appended after " · " when positive, giving for example "8 GB" or "1.5 GB";
        // the refresh rate is appended only to a known resolution, giving for example "1920x1080 @
        // 144 Hz".
        return new DeviceProfile {
            Name = Clean(JoinParts(TrimVendorSuffix(specs.Manufacturer), Deduplicate(specs.Model))),
            Cpu = Clean(counts),
            Gpu = Clean(specs.GpuMemoryGB > 0 && IsKnown(specs.GpuName)
                ? specs.GpuName + " · " + Number(specs.GpuMemoryGB) + " GB"
                : specs.GpuName),
            Ram = Clean(DescribeRam(specs)),
            Storage = Clean(DescribeStorage(specs)),
            Motherboard = Clean(JoinParts(
                TrimVendorSuffix(specs.MotherboardManufacturer), Deduplicate(specs.MotherboardModel))),
            Display = Clean(specs.DisplayRefreshRateHz > 0 && IsKnown(specs.DisplayResolution)
                ? specs.DisplayResolution + " @ " + Number(specs.DisplayRefreshRateHz) + " Hz"
                : specs.DisplayResolution),
            Os = Clean(specs.OperatingSystem),
        };
    }

    /// <summary>
    /// Builds the string part by part and leaves out unknown pieces: 16 GB of DDR4 at 3200 MHz on 2
    /// modules gives "16 GB DDR4 3200 MHz (2 modules)", and one module adds no count.
    /// </summary>
    private static string DescribeRam(SystemSpecs specs) {
        if (specs.RamCapacityGB <= 0) return null;
        var parts = Number(specs.RamCapacityGB) + " GB";
        if (IsKnown(specs.RamType)) parts += " " + specs.RamType;
        if (specs.RamSpeedMHz > 0) parts += " " + Number(specs.RamSpeedMHz) + " MHz";
        if (specs.RamModuleCount > 1) parts += " (" + Number(specs.RamModuleCount) + " modules)";
        return parts;
    }

    /// <summary>
    /// Drops drives without a positive capacity, lists the largest first and leaves out an
    /// "Unspecified" media type: a 1000 GB SSD and a 256 GB drive give "1000 GB SSD + 256 GB".
    /// </summary>
    private static string DescribeStorage(SystemSpecs specs) {
        var drives = specs.StorageDevices
            .Where(d => d.CapacityGB > 0)
            .OrderByDescending(d => d.CapacityGB)
            .Select(d => IsKnown(d.MediaType) && d.MediaType != "Unspecified"
                ? WholeNumber(d.CapacityGB) + " GB " + d.MediaType
                : WholeNumber(d.CapacityGB) + " GB")
            .ToList();
        // An empty list becomes null rather than an empty string, so the storage field is left
        // out.
        return drives.Count == 0 ? null : string.Join(" + ", drives);
    }

    /// <summary>"Hewlett-Packard Inc." → "Hewlett-Packard"; "ASUSTeK COMPUTER INC." →
    /// "ASUSTeK"; "To Be Filled By O.E.M." → null.</summary>
    private static string TrimVendorSuffix(string vendor) {
        if (!IsKnown(vendor)) return null;
        // Trailing dots, commas and spaces are stripped first so that "Inc." can match the "Inc"
        // suffix.
        var trimmed = vendor!.Trim().TrimEnd('.', ',', ' ');
        foreach (var suffix in VendorSuffixes) {
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) {
                trimmed = trimmed[..^suffix.Length].TrimEnd('.', ',', ' ');
                break;
            }
        }
        // If removing the suffix leaves nothing (for example a vendor of just "Inc"), the original
        // untrimmed vendor is returned instead of an empty string.
        return trimmed.Length > 0 ? trimmed : vendor;
    }

    /// <summary>Strips only a trailing `_<chunk>` that merely repeats the last word before it;
    /// every other model keeps its full name.</summary>
    private static string Deduplicate(string model) {
        // Returns null for placeholders, so JoinParts can then fall back to the vendor alone.
        if (!IsKnown(model)) return null;
        var trimmed = model!.Trim();
        var underscore = trimmed.LastIndexOf('_');
        // An underscore at the first or last position, or no underscore, leaves the model
        // unchanged.
        if (underscore <= 0 || underscore == trimmed.Length - 1) return trimmed;

        var head = trimmed[..underscore];
        var tail = trimmed[(underscore + 1)..];
        // When the head has no space, LastIndexOf gives -1 and the whole head is compared: "X1
        // Carbon_carbon" becomes "X1 Carbon", and "ABC_abc" becomes "ABC".
        var headTail = head[(head.LastIndexOf(' ') + 1)..];
        return tail.Equals(headTail, StringComparison.OrdinalIgnoreCase) ? head : trimmed;
    }

    /// <summary>
    /// Avoids repeating the vendor: "Dell" with "Dell XPS 13" gives "Dell XPS 13", and "Dell" with
    /// "XPS 13" gives the same. If only one part is known, that part is returned; if neither is,
    /// null.
    /// </summary>
    private static string JoinParts(string first, string second) {
        var a = IsKnown(first);
        var b = IsKnown(second);
        if (a && b)
            return second!.StartsWith(first!, StringComparison.OrdinalIgnoreCase)
                ? second
                : first + " " + second;
        if (!a) return b ? second : null;
        return first;
    }

    /// <summary>
    /// Drops the decimal when the fraction is under 0.05 and otherwise keeps one digit, using the
    /// invariant culture so the separator is always ".": 8.03 gives "8", 7.9 gives "7.9", and 15.98
    /// gives "16.0".
    /// </summary>
    private static string Number(double value) =>
        value.ToString(Math.Abs(value % 1) < 0.05 ? "0" : "0.0",
            System.Globalization.CultureInfo.InvariantCulture);

    private static string Number(int value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Always rounds to an integer, so 476.9 GB is shown as "477".
    /// </summary>
    private static string WholeNumber(double value) =>
        value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rejects null or blank values, an exact "Unknown" in any case, and any value that contains a
    /// common firmware placeholder, so a single placeholder word anywhere discards the whole value.
    /// </summary>
    private static bool IsKnown(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("To Be Filled", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("Default string", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("System Product Name", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("O.E.M.", StringComparison.OrdinalIgnoreCase);

    /// <summary>One line, bounded in length.</summary>
    private static string Clean(string value) {
        // Placeholder checks run again here because composed strings, such as a model from
        // JoinParts, may still contain them.
        if (!IsKnown(value)) return null;
        // A null separator array splits on whitespace, so tabs, newlines and runs of spaces
        // collapse into single spaces.
        var oneLine = string.Join(' ', value!.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // A 130-character value keeps its first 119 characters, loses any trailing space, and
        // gains "…".
        return oneLine.Length > MaxFieldLength ? oneLine[..(MaxFieldLength - 1)].TrimEnd() + "…" : oneLine;
    }
}

// ========== FOR USE BY HARDWARE DETECTOR FUNCTIONS ===========

public class DisplayPanelInfo {
    public string MakerCode { get; set; }
    public string MakerName { get; set; }
    public string ProductCode { get; set; }
    public string Model { get; set; }
    public string WindowsName { get; set; }
    public bool IsInternal { get; set; }
    public string Connection { get; set; }
    public int NativeWidth { get; set; }
    public int NativeHeight { get; set; }
    public int CurrentWidth { get; set; }
    public int CurrentHeight { get; set; }
    public int CurrentRefreshHz { get; set; }
    public int MaxRefreshHz { get; set; }
    public double? WidthMm { get; set; }
    public double? HeightMm { get; set; }
    public bool SizeIsApproximate { get; set; }
    /// <summary>
    /// The diagonal comes from the physical size in millimetres: 344 × 194 mm gives √155972 ≈ 394.9
    /// mm, which is about 15.55 inches. It is null unless both dimensions are positive.
    /// </summary>
    public double? DiagonalInches =>
        WidthMm is > 0 && HeightMm is > 0
            ? Math.Sqrt(WidthMm.Value * WidthMm.Value + HeightMm.Value * HeightMm.Value) / 25.4
            : null;
    /// <summary>
    /// The pixel diagonal is divided by the inch diagonal, and the first operand is cast to double
    /// so the squares cannot overflow an int: 1920×1080 gives about 2202.9 px, which over 15.55
    /// inches rounds to 142.
    /// </summary>
    public int? PixelsPerInch =>
        DiagonalInches is > 0 && NativeWidth > 0 && NativeHeight > 0
            ? (int)Math.Round(Math.Sqrt((double)NativeWidth * NativeWidth + NativeHeight * NativeHeight)
                              / DiagonalInches.Value)
            : null;
    public int? BitsPerColor { get; set; }

    public int? VrrMinHz { get; set; }
    public int? VrrMaxHz { get; set; }
    public bool Hdr10 { get; set; }
    public bool Hlg { get; set; }
    public int? HdrPeakNits { get; set; }
    public int? HdrFrameAverageNits { get; set; }
    public bool? HdrEnabledInWindows { get; set; }

    public double? SrgbCoveragePercent { get; set; }
    public double? DciP3CoveragePercent { get; set; }
    public double? NtscAreaPercent { get; set; }
    public int? ManufactureYear { get; set; }
    public int? ManufactureWeek { get; set; }
    public string EdidVersion { get; set; }
}
