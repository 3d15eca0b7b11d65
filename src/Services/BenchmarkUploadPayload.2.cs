/*
 * Holds a benchmark upload in JSON form. UploadRun carries the run's identity, status and flags,
 * and nests optional power, CPU and GPU sections; UploadCpu holds CPU timings, unit counts, scores
 * and sensor readings. Each wire name comes from a JsonPropertyName attribute, so renaming a C#
 * property leaves the JSON unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GallaVia.Services;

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
