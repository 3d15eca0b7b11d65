/*
 * Two immutable System.Text.Json records, each property mapped to a snake_case key: UploadGpu is
 * filled in for one graphics adapter and written into the outgoing upload, and
 * BenchmarkRunResponseItem is read back from the service's reply for each run. Nullable properties
 * let a measurement that was not taken travel as JSON null instead of a misleading zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GallaVia.Services;

/// <summary>
/// Per-GPU row of a benchmark upload, serialized with snake_case JSON keys.
/// </summary>
public sealed record UploadGpu
{
    /// <summary>
    /// Defaults to an empty string rather than null, so the adapter key always holds a string even
    /// when no name was set.
    /// </summary>
    [JsonPropertyName("adapter")]         public string Adapter { get; init; } = "";
    [JsonPropertyName("vendor_id")]       public string? VendorId { get; init; }
    [JsonPropertyName("device_id")]       public string? DeviceId { get; init; }
    [JsonPropertyName("driver")]          public string? Driver { get; init; }
    [JsonPropertyName("vram_gb")]         public double? VramGb { get; init; }
    /// <summary>
    /// The empty collection default makes an upload with no recorded passes serialize as [] rather
    /// than null.
    /// </summary>
    [JsonPropertyName("pass_ms")]         public IReadOnlyList<double> PassMs { get; init; } = [];
    /// <summary>
    /// Nullable so a missing median is not confused with a genuine 0 ms result.
    /// </summary>
    [JsonPropertyName("median_pass_ms")]  public double? MedianPassMs { get; init; }
    [JsonPropertyName("spread_pct")]      public double? SpreadPercent { get; init; }
    [JsonPropertyName("frames")]          public int Frames { get; init; }
    /// <summary>
    /// Falls back to 60 when the initializer leaves it out, while Frames falls back to 0.
    /// </summary>
    [JsonPropertyName("frames_per_pass")] public int FramesPerPass { get; init; } = 60;
    [JsonPropertyName("render")]          public string? Render { get; init; }
    [JsonPropertyName("score")]           public double? Score { get; init; }
    [JsonPropertyName("timestamp_mean_ms")] public double? TimestampMeanMs { get; init; }
    [JsonPropertyName("busy_share")]      public double? BusyShare { get; init; }
    [JsonPropertyName("low_1pct_fps")]    public double? OnePercentLowFps { get; init; }
    [JsonPropertyName("warmup_s")]        public double? WarmUpSeconds { get; init; }
    [JsonPropertyName("warmup_ended_by")] public string? WarmUpEndedBy { get; init; }
    [JsonPropertyName("sustained_ms")]    public double? SustainedMs { get; init; }
    [JsonPropertyName("clock_mhz")]       public double? ClockMHz { get; init; }
    [JsonPropertyName("power_w")]         public double? PowerWatts { get; init; }
    [JsonPropertyName("power_limit_w")]   public double? PowerLimitWatts { get; init; }
    [JsonPropertyName("max_power_limit_w")] public double? MaxPowerLimitWatts { get; init; }
    [JsonPropertyName("full_perf_share")] public double? FullPerformanceShare { get; init; }
    [JsonPropertyName("peak_temp_c")]     public double? PeakTemperatureCelsius { get; init; }
    [JsonPropertyName("incomplete_reason")] public string? IncompleteReason { get; init; }
}

/// <summary>
/// One run returned for an upload, carrying the server's stored/duplicate
/// verdict so "stored" can be told from "already seen".
/// </summary>
public sealed record BenchmarkRunResponseItem
{
    [JsonPropertyName("run_id")]      public string? RunId { get; init; }
    /// <summary>
    /// A missing stored or duplicate key reads as false, so a reply lacking both counts as neither
    /// stored nor already seen.
    /// </summary>
    [JsonPropertyName("stored")]      public bool Stored { get; init; }
    [JsonPropertyName("duplicate")]   public bool Duplicate { get; init; }
    [JsonPropertyName("status")]      public string? Status { get; init; }
    [JsonPropertyName("ranked")]      public bool Ranked { get; init; }
    /// <summary>
    /// Null when the reply omits the key, which is distinct from an empty flag list.
    /// </summary>
    [JsonPropertyName("flags")]       public List<string>? Flags { get; init; }
    [JsonPropertyName("error")]       public string? Error { get; init; }
    [JsonPropertyName("comparison")]  public BenchmarkComparison? Comparison { get; init; }
}
