/*
 * Presents a finished benchmark report on the results screen as localized one-line summaries,
 * pass/fail labels and a headline grade. Almost every property is computed on each read from
 * Report and the localization service rather than stored, so a language switch needs only one
 * PropertyChanged with an empty name, which WPF treats as all properties changed. Optional
 * constructor inputs are replaced with an empty list or a disabled command so the view can bind
 * without null checks. DeviceGrade, HasHealthVerdict and OverallGrade each recompute the grade
 * through BenchmarkScoring on every read.
 */
using System.Collections.Generic;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.ViewModels;

/// <summary>
/// View-model for the final report dashboard.
/// </summary>
public class ResultViewModel : ViewModelBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ResultViewModel"/> class.
    /// </summary>
    public ResultViewModel(
        FinalBenchmarkReport report,
        RelayCommand backToDashboardCommand,
        IReadOnlyList<ExternalBenchmarkSummaryRow>? externalResults = null,
        StorageBenchmarkResult? storageResult = null,
        RelayCommand? showStorageResultCommand = null)
    {
        Report = report;
        BackToDashboardCommand = backToDashboardCommand;
        // Absent external results become an empty array, so ExternalResults is never null.
        ExternalResults = externalResults ?? Array.Empty<ExternalBenchmarkSummaryRow>();
        StorageResult = storageResult;
        // Without a supplied command, a no-op whose CanExecute always returns false keeps the
        // storage button bound but disabled.
        ShowStorageResultCommand = showStorageResultCommand ?? new RelayCommand(_ => { }, _ => false);

        // Re-raise all localized properties on a live language switch.
        // WeakEventManager keeps the singleton from pinning the ViewModel alive.
        System.Windows.WeakEventManager<Loc, EventArgs>.AddHandler(
            Loc.Instance, nameof(Loc.LanguageChanged),
            (_, _) => OnPropertyChanged(string.Empty));
    }

    /// <summary>Final report to display.</summary>
    public FinalBenchmarkReport Report { get; }

    /// <summary>Command that returns to the test dashboard.</summary>
    public RelayCommand BackToDashboardCommand { get; }

    /// <summary>External benchmark scores, one row per benchmark the user had installed.</summary>
    public IReadOnlyList<ExternalBenchmarkSummaryRow> ExternalResults { get; }

    /// <summary>Storage speed result; null when skipped.</summary>
    public StorageBenchmarkResult? StorageResult { get; }

    /// <summary>True when a storage benchmark result is available.</summary>
    public bool HasStorageResult => StorageResult is not null;

    /// <summary>SSD/HDD health-check rows.</summary>
    public IReadOnlyList<DriveHealthRow> DriveHealthRows => DriveHealthRow.From(Report.DriveHealth);

    /// <summary>True when drive-health results are available for display.</summary>
    public bool HasDriveHealth => Report.DriveHealth?.Drives is { Count: > 0 };

    /// <summary>Opens the detailed storage benchmark result screen.</summary>
    public RelayCommand ShowStorageResultCommand { get; }

    /// <summary>
    /// Headline grade derived from the device-health verdict.
    /// Null when there is no health verdict — see <see cref="HasHealthVerdict"/>.
    /// </summary>
    public string? DeviceGrade => BenchmarkScoring.ComputeDeviceGrade(Report);

    /// <summary>True when at least one health test produced a verdict to grade.</summary>
    public bool HasHealthVerdict => DeviceGrade is not null;

    /// <summary>
    /// Headline grade text for the score card. Falls back to
    /// "Performance only" when no verdict key exists.
    /// </summary>
    public string OverallGrade =>
        BenchmarkScoring.VerdictKey(DeviceGrade) is { } key
            ? Loc.T(key)
            : Loc.T("Result.Grade.PerformanceOnly");

    /// <summary>
    /// Explains the headline: the verdict note when a health grade exists, otherwise a note that
    /// only performance numbers are shown.
    /// </summary>
    public string VerdictNote => HasHealthVerdict
        ? Loc.T("Result.VerdictNote")
        : Loc.T("Result.PerformanceOnlyNote");

    /// <summary>Localized CPU one-liner for the score-card detail row (empty when not run) — includes a temperature reading when present.</summary>
    public string CpuDetail
    {
        get
        {
            // Each detail getter returns an empty string when its test result is null, so the row
            // shows nothing for tests that were not run.
            if (Report.CpuResult is not { } c) return string.Empty;
            // A peak temperature of zero or below counts as no reading: for example, 0 °C picks
            // the text with only the thread count, while 72 °C adds the temperature.
            return c.PeakTemperatureCelsius > 0
                ? Loc.F("Result.CpuDetail", c.ThreadsUsed, c.PeakTemperatureCelsius)
                : Loc.F("Result.CpuDetailNoTemp", c.ThreadsUsed);
        }
    }

    /// <summary>Localized GPU one-liner for the score-card detail row, including the sustained score when one was reported.</summary>
    public string GpuDetail
    {
        get
        {
            if (Report.GpuResult is not { } g) return string.Empty;
            // A reported sustained score selects the text that carries both the average frame time
            // and that score; otherwise only the frame time is shown.
            if (g.SustainedScore is { } s) return Loc.F("Result.GpuDetailSustained", g.AverageFrameTimeMs, s);
            return Loc.F("Result.GpuDetail", g.AverageFrameTimeMs);
        }
    }

    /// <summary>Simulated reference hardware caption for the CPU column.</summary>
    public string CpuReference => Loc.F("Cpu.ReferenceShort", "AMD Ryzen AI 7 350");

    /// <summary>Simulated reference hardware caption for the GPU column.</summary>
    public string GpuReference => Loc.F("Gpu.Reference", "RTX 5070 Laptop GPU");

    /// <summary>Localized memory one-liner.</summary>
    public string MemoryDetail
    {
        get
        {
            if (Report.MemoryResult is not { } m) return string.Empty;
            // The error count is shown even when it is zero.
            return Loc.F("Result.MemoryErrors", m.ErrorsDetected);
        }
    }

    /// <summary>Localized battery one-liner for the score-card detail row.</summary>
    public string BatteryDetail
    {
        get
        {
            if (Report.BatteryResult is not { } b) return string.Empty;
            return Loc.F("Result.BatteryDetail", b.DischargeRateWatts);
        }
    }

    /// <summary>Localized display one-liner for the score-card detail row.</summary>
    public string DisplayDetail
    {
        get
        {
            if (Report.DisplayResult is not { } d) return string.Empty;
            // Zero issues gives the no-issues text; three issues gives the count text formatted
            // with 3.
            return d.Issues.Count > 0 ? Loc.F("Result.IssuesCount", d.Issues.Count) : Loc.T("Result.NoIssues");
        }
    }

    /// <summary>Localized keyboard / trackpad one-liner for the score-card detail row.</summary>
    public string KeyboardDetail
    {
        get
        {
            if (Report.KeyboardResult is not { } k) return string.Empty;
            return Loc.F("Result.KeyboardDetail", k.PointsDeducted);
        }
    }

    /// <summary>True when the peripheral checks were bypassed.</summary>
    public bool IsPeripheralBypassed => Report.PeripheralStatus is not null;

    /// <summary>
    /// Maps the report's nullable display flag to passed, failed or not run through CheckText.
    /// </summary>
    public string DisplayCheckText => CheckText(Report.DisplayPassed);

    /// <summary>Speakers row: pass/fail or not run.</summary>
    public string AudioCheckText => CheckText(Report.AudioPassed);

    public string MicCameraCheckText
    {
        get
        {
            // The camera-bypassed note is appended only when a mic/camera verdict exists; with a
            // null verdict the row reads just not run, even if the camera was bypassed.
            if (Report.CameraBypassed && Report.MicCameraPassed is not null)
                return CheckText(Report.MicCameraPassed) + " · " + Loc.T("Result.CameraBypassed");
            return CheckText(Report.MicCameraPassed);
        }
    }

    /// <summary>Keyboard row: overall verdict, or "bypassed" when that step was skipped.</summary>
    public string InputCheckText
    {
        get
        {
            // Any non-null peripheral status counts as bypassed and overrides the recorded input
            // verdict.
            if (IsPeripheralBypassed) return Loc.T("Status.Bypassed");
            return CheckText(Report.InputPassed);
        }
    }

    /// <summary>
    /// Null means the check was not run, which is kept distinct from a failure.
    /// </summary>
    private static string CheckText(bool? passed) =>
        passed switch
        {
            true => Loc.T("Pass.Passed"),
            false => Loc.T("Pass.Failed"),
            _ => Loc.T("Pass.NotRun"),
        };
}
