/*
 * The device-health grade and the rules that fold results into one report. Health rests only on
 * the hardware checks (keyboard, display, audio, mic and camera, battery, memory errors, drive
 * health); CPU and GPU speed never change it. Each check scores 0-100, their mean is the health
 * score, and the grade letters follow the same 90/60 bands as the report's score colours.
 */
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels;

public static class BenchmarkScoring
{
    /// <summary>The scoring that GpuBenchmarkViewModel stamps on new GPU results.</summary>
    public const int GpuScoringVersion = 4;

    /// <summary>Mean of the hardware checks that gave a result; null when none did.</summary>
    public static double? CalculateHealthScore(FinalBenchmarkReport report)
    {
        var scores = new double?[]
        {
            report.KeyboardResult?.Score,
            report.DisplayResult?.Score,
            report.AudioPassed is { } audio ? (audio ? 100 : 0) : null,
            report.MicCameraPassed is { } micCamera ? (micCamera ? 100 : 0) : null,
            report.BatteryResult is { BatteryPresent: true } battery ? battery.Score : null,
            report.MemoryResult is { } memory ? (memory.Passed ? 100 : 0) : null,
            report.DriveHealth?.Score,
        }.Where(s => s is not null).Select(s => Math.Clamp(s!.Value, 0, 100)).ToList();
        return scores.Count == 0 ? null : Math.Round(scores.Average(), 1);
    }

    /// <summary>S, A, B, C or D from the health score; null with no hardware check.</summary>
    public static string? ComputeDeviceGrade(FinalBenchmarkReport report) => CalculateHealthScore(report) switch
    {
        null => null,
        >= 97 => "S",
        >= 90 => "A",
        >= 75 => "B",
        >= 60 => "C",
        _ => "D",
    };

    public static string? VerdictKey(string? grade) => grade switch
    {
        "S" or "A" => "Result.Grade.Excellent",
        "B" => "Result.Grade.Good",
        "C" => "Result.Grade.Fair",
        "D" => "Result.Grade.NeedsAttention",
        _ => null,
    };

    /// <summary>The report's stored overall score: its health score, 0 with no hardware check.</summary>
    public static double CalculateOverallScore(FinalBenchmarkReport report) => CalculateHealthScore(report) ?? 0;

    /// <summary>
    /// Removes CPU and GPU results measured under another scoring version, which cannot be
    /// compared with current ones. True when anything was removed.
    /// </summary>
    public static bool DropIncompatibleResults(FinalBenchmarkReport report)
    {
        bool dropped = false;
        if (report.CpuResult is { } cpu && cpu.ScoringVersion != BenchmarkEngine.ScoringVersion)
        {
            report.CpuResult = null!;
            dropped = true;
        }

        if (report.GpuResult is { } gpu && gpu.EffectiveScoringVersion != GpuScoringVersion)
        {
            report.GpuResult = null!;
            dropped = true;
        }

        return dropped;
    }

    /// <summary>
    /// Folds a new report into the running total: every part that the new report holds replaces
    /// the old one, and parts that it lacks are kept.
    /// </summary>
    public static FinalBenchmarkReport Merge(FinalBenchmarkReport? existing, FinalBenchmarkReport report)
    {
        if (existing is null)
        {
            report.OverallScore = CalculateOverallScore(report);
            return report;
        }

        bool inputTouched = report.KeyboardResult is not null || report.PeripheralStatus is not null || report.InputPassed is not null;
        var merged = new FinalBenchmarkReport
        {
            Specs = report.Specs ?? existing.Specs,
            CpuResult = report.CpuResult ?? existing.CpuResult,
            GpuResult = report.GpuResult ?? existing.GpuResult,
            MemoryResult = report.MemoryResult ?? existing.MemoryResult,
            BatteryResult = report.BatteryResult ?? existing.BatteryResult,
            DisplayResult = report.DisplayResult ?? existing.DisplayResult,
            DisplayPassed = report.DisplayPassed ?? existing.DisplayPassed,
            AudioPassed = report.AudioPassed ?? existing.AudioPassed,
            MicCameraPassed = report.MicCameraPassed ?? existing.MicCameraPassed,
            CameraBypassed = report.MicCameraPassed is not null ? report.CameraBypassed : existing.CameraBypassed,
            KeyboardResult = inputTouched ? report.KeyboardResult : existing.KeyboardResult,
            InputPassed = inputTouched ? report.InputPassed : existing.InputPassed,
            PeripheralStatus = inputTouched ? report.PeripheralStatus : existing.PeripheralStatus,
            DriveHealth = report.DriveHealth ?? existing.DriveHealth,
            CompletedAtUtc = report.CompletedAtUtc,
        };
        merged.OverallScore = CalculateOverallScore(merged);
        return merged;
    }
}
