/*
 * Declares the records that System.Text.Json turns into the upload body, with every wire name
 * fixed by JsonPropertyName in snake_case. The payload nests a device, a health record and a list
 * of runs, together with a schema number and the app version. The separate power record holds
 * three optional strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GallaVia.Services;

/// <summary>
/// What the app sends to the website after a benchmark.
///
/// PRIVACY: this must only ever grow by fields with the same standing as the ones below -
/// things that identify the machine's make/model and how it performed. Serial numbers,
/// machine IDs, MAC addresses, volume labels, usernames, IPs and file paths never get here.
/// </summary>
public sealed record BenchmarkUploadPayload
{
    /// <summary>
    /// Defaults to 2 when an initializer leaves it unset.
    /// </summary>
    [JsonPropertyName("schema")]
    public int Schema { get; init; } = 2;

    /// <summary>Version of the app, so the site can tell which generation of the app sent a row.</summary>
    [JsonPropertyName("app_version")]
    public string AppVersion { get; init; } = "";

    /// <summary>
    /// Being required, Device, Health and Runs must be set in every object initializer, and the
    /// serializer also demands them when reading this type from JSON.
    /// </summary>
    [JsonPropertyName("device")]
    public required UploadDevice Device { get; init; }

    [JsonPropertyName("health")]
    public required UploadHealth Health { get; init; }

    [JsonPropertyName("runs")]
    public required IReadOnlyList<UploadRun> Runs { get; init; }
}

/// <summary>Model identity - never a serial number.</summary>
public sealed record UploadDevice
{
    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; init; } = "";

    [JsonPropertyName("model")]
    public string Model { get; init; } = "";

    /// <summary>
    /// Unlike the empty-string defaults of the other text fields, this one falls back to the
    /// literal "unknown".
    /// </summary>
    [JsonPropertyName("form_factor")]
    public string FormFactor { get; init; } = "unknown";

    [JsonPropertyName("cpu_name")]
    public string CpuName { get; init; } = "";

    /// <summary>
    /// Core and thread counts are nullable so an unknown value can be left out of the object, which
    /// the default serializer settings write as JSON null rather than zero.
    /// </summary>
    [JsonPropertyName("cpu_cores")]
    public int? CpuCores { get; init; }

    [JsonPropertyName("cpu_threads")]
    public int? CpuThreads { get; init; }

    [JsonPropertyName("gpu_name")]
    public string GpuName { get; init; } = "";

    [JsonPropertyName("ram_gb")]
    public double? RamGb { get; init; }

    [JsonPropertyName("os")]
    public string? Os { get; init; }
}

/// <summary>The device's health score and grade.</summary>
public sealed record UploadHealth
{
    /// <summary>
    /// Score and grade are both optional, so a report can carry one without the other.
    /// </summary>
    [JsonPropertyName("score")]
    public double? Score { get; init; }

    [JsonPropertyName("grade")]
    public string? Grade { get; init; }
}

/// <summary>The power state of the device.</summary>
public sealed record UploadPower
{
    /// <summary>
    /// All three power fields are optional strings with no default value.
    /// </summary>
    [JsonPropertyName("source")]
    public string? Source { get; init; }

    [JsonPropertyName("plan")]
    public string? Plan { get; init; }

    [JsonPropertyName("mode")]
    public string? Mode { get; init; }
}

// UploadRun carries the run's identity, status and flags, and nests optional power, CPU and GPU
// sections; UploadCpu holds CPU timings, unit counts, scores and sensor readings.

public sealed record UploadRun
{
    /// <summary>
    /// RunId and Component are required: object creation must set them, and System.Text.Json in
    /// .NET 8 rejects JSON that lacks either one.
    /// </summary>
    [JsonPropertyName("run_id")]
    public required string RunId { get; init; }

    [JsonPropertyName("component")]
    public required string Component { get; init; }

    [JsonPropertyName("scoring_version")]
    public int ScoringVersion { get; init; }

    [JsonPropertyName("workload")]
    public string Workload { get; init; } = "";

    [JsonPropertyName("measured_at")]
    public string MeasuredAt { get; init; }

    /// <summary>
    /// This defaults to "valid" when neither an initializer nor the incoming JSON sets it.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "valid";

    /// <summary>
    /// This starts as an empty array rather than null, so a run with no flags serializes as [].
    /// </summary>
    [JsonPropertyName("flags")]
    public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Each nested section can be null, so readers must check it before use.
    /// </summary>
    [JsonPropertyName("power")]
    public UploadPower? Power { get; init; }

    [JsonPropertyName("cpu")]
    public UploadCpu? Cpu { get; init; }

    [JsonPropertyName("gpu")]
    public UploadGpu? Gpu { get; init; }
}

public sealed record UploadCpu
{
    [JsonPropertyName("multi_ms")]
    public double? MultiMs { get; init; }

    [JsonPropertyName("single_ms")]
    public double? SingleMs { get; init; }

    /// <summary>
    /// Unit counts fall back to 30000 and 2400 when not set, while Threads and WrongResults default
    /// to zero.
    /// </summary>
    [JsonPropertyName("multi_units")]
    public int MultiUnits { get; init; } = 30000;

    [JsonPropertyName("single_units")]
    public int SingleUnits { get; init; } = 2400;

    [JsonPropertyName("threads")]
    public int Threads { get; init; }

    [JsonPropertyName("multi_score")]
    public double? MultiScore { get; init; }

    [JsonPropertyName("single_score")]
    public double? SingleScore { get; init; }

    [JsonPropertyName("sustained_score")]
    public double? SustainedScore { get; init; }

    [JsonPropertyName("wrong_results")]
    public int WrongResults { get; init; }

    /// <summary>
    /// These readings are nullable, so any of them can be absent without affecting the other
    /// fields.
    /// </summary>
    [JsonPropertyName("background_multi_pct")]
    public double? BackgroundMultiPercent { get; init; }

    [JsonPropertyName("background_single_pct")]
    public double? BackgroundSinglePercent { get; init; }

    [JsonPropertyName("rate_ratio")]
    public double? RateRatio { get; init; }

    [JsonPropertyName("multi_clock_mhz")]
    public double? MultiClockMHz { get; init; }

    [JsonPropertyName("multi_power_w")]
    public double? MultiPowerWatts { get; init; }

    [JsonPropertyName("single_clock_mhz")]
    public double? SingleClockMHz { get; init; }

    [JsonPropertyName("peak_temp_c")]
    public double? PeakTemperatureCelsius { get; init; }
}
