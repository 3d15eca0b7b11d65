/*
 * Records that System.Text.Json fills from the comparison service's responses. One holds a
 * per-metric, per-model median with its device count, and the other holds the list of per-run
 * results from a benchmark/runs submission.
 */
using System.Text.Json.Serialization;

namespace GallaVia.Services;

/// <summary>A median for one metric/model, with the number of devices behind it.</summary>
public sealed record BenchmarkComparison
{
    [JsonPropertyName("metric")] public string Metric { get; init; }
    [JsonPropertyName("model")] public string Model { get; init; }
    /// <summary>
    /// Median is nullable, so a JSON null or a missing property stays null instead of becoming
    /// zero.
    /// </summary>
    [JsonPropertyName("median")] public double? Median { get; init; }
    [JsonPropertyName("devices")] public int Devices { get; init; }
    [JsonPropertyName("delta_pct")] public double? DeltaPercent { get; init; }
}

/// <summary>The benchmark/runs response.</summary>
public sealed record BenchmarkRunsResponse
{
    /// <summary>
    /// Null when the response has no "results" property.
    /// </summary>
    [JsonPropertyName("results")] public List<BenchmarkRunResponseItem>? Results { get; init; }
}
