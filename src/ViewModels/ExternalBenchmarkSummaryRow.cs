namespace GallaVia.ViewModels;

/// <summary>
/// One row of scores shown for an external benchmark that the user already has installed on
/// this PC. Null values mean the score was not reported.
/// </summary>
public class ExternalBenchmarkSummaryRow
{
    /// <summary>Display label for the benchmark.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Single-core / CPU score, when present.</summary>
    public double? SingleCoreScore { get; init; }

    /// <summary>Multi-core score, when present.</summary>
    public double? MultiCoreScore { get; init; }

    /// <summary>GPU score, when present.</summary>
    public double? GpuScore { get; init; }
}
