/*
 * Carries results and per-app settings for external CPU and GPU benchmark tools. The run records
 * hold one tool run's scores and result link. ExternalBenchmarkResult keeps the latest combined
 * scores. Each app's settings pair an executable path with that last result and a list of uploaded
 * result links.
 */
using System.Text.Json.Serialization;

namespace GallaVia.Models;

public readonly record struct GeekbenchCpuRun(double SingleCore, double MultiCore, string ResultUrl);

public readonly record struct GeekbenchGpuRun(double Score, string Api, string ResultUrl);

/// <summary>
/// Fraction is nullable, so a progress update can carry status text without a progress amount.
/// </summary>
public readonly record struct ExternalBenchmarkProgress(double? Fraction, string StatusText);

public class ExternalBenchmarkResult
{
    public double? SingleCoreScore { get; set; }
    public double? MultiCoreScore { get; set; }
    /// <summary>Geekbench GPU score.</summary>
    public double? GpuScore { get; set; }
    public string? GeekbenchCpuUrl { get; set; }
    public string? GeekbenchGpuUrl { get; set; }
    /// <summary>GPU backend probed, e.g. "OpenCL".</summary>
    public string? GpuApi { get; set; }
    public DateTime RecordedAtUtc { get; set; } = DateTime.UtcNow;
}

public class PendingGeekbenchResult
{
    public string Url { get; set; } = string.Empty;
    /// <summary>GPU submission when true; CPU when false.</summary>
    public bool IsGpu { get; set; }
    public DateTime UploadedAtUtc { get; set; } = DateTime.UtcNow;
}

public class ExternalBenchmarkAppSettings
{
    public string? ExePath { get; set; }
    public ExternalBenchmarkResult? LastResult { get; set; }
    public List<PendingGeekbenchResult> PendingResults { get; set; } = new();
}

public class ExternalBenchmarkSettings
{
    public ExternalBenchmarkAppSettings Geekbench7 { get; set; } = new();
    public ExternalBenchmarkAppSettings Cinebench2024 { get; set; } = new();
    public ExternalBenchmarkAppSettings Cinebench2026 { get; set; } = new();

    /// <summary>
    /// Reads a stored "Geekbench6" key into this property, and leaves that key out of written JSON
    /// once the value is null.
    /// </summary>
    [JsonPropertyName("Geekbench6")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalBenchmarkAppSettings? LegacyGeekbench6 { get; set; }
}
