/*
 * Holds the data a device report is built from. This covers specs, this session's benchmark
 * report, the stored storage result, external app results and displays. It also carries the app
 * version, creation time and site domain.
 */
using GallaVia.Models;

namespace GallaVia.Services.Reports;

/// <summary>One external benchmark app's latest result, labelled for the report.</summary>
public sealed record ExternalReportEntry(
    string AppName,
    ExternalBenchmarkResult Result,
    bool GpuSupported);

/// <summary>
/// Everything the device report needs on first render.
/// </summary>
public sealed class DeviceReportData
{
    /// <summary>
    /// Non-nullable but defaulting to null!, so every creator must set Specs.
    /// </summary>
    public SystemSpecs Specs { get; init; } = null!;
    public FinalBenchmarkReport? Report { get; init; }
    public StorageBenchmarkResult? Storage { get; init; }
    public IReadOnlyList<ExternalReportEntry> External { get; init; } = Array.Empty<ExternalReportEntry>();
    public IReadOnlyList<DisplayPanelInfo> Displays { get; init; } = Array.Empty<DisplayPanelInfo>();
    public string AppVersion { get; init; } = "";
    /// <summary>
    /// Defaults to the local clock at construction when not supplied.
    /// </summary>
    public DateTime CreatedLocal { get; init; } = DateTime.Now;
    public string SiteDomain { get; init; } = "";

    /// <summary>Drive health from this session's report when it lists any drives,
    /// else the copy stored with the storage result.</summary>
    public DriveHealthReport? DriveHealth =>
        Report?.DriveHealth is { Drives.Count: > 0 } health ? health : Storage?.DriveHealth;
}
