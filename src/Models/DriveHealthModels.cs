/*
 * Describes per-disk health readings and rolls them into one drive report, plus a point-in-time
 * sensor sample. Each DriveHealthInfo turns its Status into a score, and DriveHealthReport
 * combines its drives into an overall status and a worst-case score. The optional counters are
 * nullable, so a reading a drive does not supply can stay null.
 */
using System.Collections.Generic;
using System.Linq;

namespace GallaVia.Models;

public class DriveHealthInfo
{
    public int DiskNumber { get; set; }
    public string Model { get; set; } = string.Empty;
    public string BusType { get; set; } = string.Empty;
    public string MediaType { get; set; } = string.Empty;
    public double SizeGb { get; set; }

    public DriveHealthStatus Status { get; set; }

    public int? PercentageUsed { get; set; }
    public int? AvailableSparePercent { get; set; }
    public int? AvailableSpareThresholdPercent { get; set; }
    public int? TemperatureCelsius { get; set; }
    public long? PowerOnHours { get; set; }
    public long? MediaErrors { get; set; }
    public long? UnsafeShutdowns { get; set; }
    public double? DataWrittenTb { get; set; }
    public int? CriticalWarning { get; set; }

    public List<DriveHealthIssue> Issues { get; set; } = new();

    /// <summary>
    /// Good maps to 100, Caution to 50 and Bad to 0; any other status yields null, so the report
    /// score skips that drive.
    /// </summary>
    public double? Score => Status switch
    {
        DriveHealthStatus.Good => 100,
        DriveHealthStatus.Caution => 50,
        DriveHealthStatus.Bad => 0,
        _ => null,
    };
}

public class DriveHealthReport
{
    public DateTime CheckedAtUtc { get; set; } = DateTime.UtcNow;
    public List<DriveHealthInfo> Drives { get; set; } = new();

    public DriveHealthStatus Overall =>
        Drives.Count == 0 ? DriveHealthStatus.Unknown : Drives.Max(d => d.Status);

    public double? Score
    {
        get
        {
            // The worst drive wins: scores of 100 and 50 give 50, and the result is null when no
            // drive has a score.
            var scores = Drives.Where(d => d.Score is not null).Select(d => d.Score!.Value).ToList();
            return scores.Count == 0 ? null : scores.Min();
        }
    }
}

public class SensorSnapshot
{
    public double CpuTemperatureCelsius { get; set; }
    public double CpuLoadPercent { get; set; }
    public double CpuPackagePowerWatts { get; set; }
    public double CpuClockMHz { get; set; }
    
    public double GpuTemperatureCelsius { get; set; }
    public double GpuLoadPercent { get; set; }
    public double GpuPackagePowerWatts { get; set; }
    public double GpuClockMHz { get; set; }
    public double GpuFanRpm { get; set; }
    
    public double RamLoadPercent { get; set; }
    public double SystemFanRpm { get; set; }
    /// <summary>
    /// Set in local time when the object is created, unlike the UTC times in the drive report.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}
