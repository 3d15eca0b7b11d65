/*
 * Reads each physical disk's health through the storage WMI classes: Windows' own health verdict
 * (MSFT_PhysicalDisk), its reliability counters (wear, temperature, hours, uncorrected errors) and
 * SMART's failure prediction (MSStorageDriver_FailurePredictStatus). Evaluate turns those readings
 * into the drive's issues and status; a drive that reports nothing stays Unknown.
 */
using System.Management;
using GallaVia.Models;
using static GallaVia.Services.HardwareInfoService;

namespace GallaVia.Services;

public interface IDriveHealthService
{
    DriveHealthReport Check();
}

public sealed class DriveHealthService : IDriveHealthService
{
    private const int WearLimitPercent = 100;
    private const int NearWearLimitPercent = 90;

    public DriveHealthReport Check()
    {
        var report = new DriveHealthReport();
        var predicted = FailurePredictedDisks();
        foreach (var disk in Query("SELECT * FROM MSFT_PhysicalDisk", StorageScope))
        {
            var drive = new DriveHealthInfo
            {
                DiskNumber = int.TryParse(disk["DeviceId"]?.ToString(), out var number) ? number : -1,
                Model = disk["FriendlyName"]?.ToString()?.Trim() ?? string.Empty,
                BusType = BusTypeName(disk["BusType"]),
                MediaType = MediaTypeName(disk["MediaType"]),
                SizeGb = Math.Round(Convert.ToDouble(disk["Size"] ?? 0) / 1e9, 1),
            };

            long? uncorrected = null;
            var counters = Query($"ASSOCIATORS OF {{MSFT_PhysicalDisk.ObjectId=\"{Escape(disk["ObjectId"]?.ToString())}\"}} WHERE ResultClass = MSFT_StorageReliabilityCounter", StorageScope)
                .FirstOrDefault();
            if (counters is not null)
            {
                drive.PercentageUsed = Nullable<int>(counters["Wear"]);
                drive.TemperatureCelsius = Nullable<int>(counters["Temperature"]) is > 0 and var t ? t : null;
                drive.PowerOnHours = Nullable<long>(counters["PowerOnHours"]);
                var read = Nullable<long>(counters["ReadErrorsUncorrected"]);
                var write = Nullable<long>(counters["WriteErrorsUncorrected"]);
                uncorrected = read is null && write is null ? null : (read ?? 0) + (write ?? 0);
            }

            Evaluate(drive, Convert.ToInt32(disk["HealthStatus"] ?? 5), predicted.Contains(drive.DiskNumber), uncorrected);
            report.Drives.Add(drive);
        }

        report.Drives.Sort((a, b) => a.DiskNumber.CompareTo(b.DiskNumber));
        return report;
    }

    /// <summary>
    /// The rules: Windows' "unhealthy", a SMART failure prediction or wear at its limit make a drive
    /// Bad; Windows' "warning", wear near its limit or uncorrected errors make it Caution. A drive
    /// with no verdict from Windows (5 = unknown) and no counters stays Unknown.
    /// </summary>
    internal static void Evaluate(DriveHealthInfo drive, int windowsHealthStatus, bool failurePredicted, long? uncorrectedErrors)
    {
        var bad = new List<DriveHealthIssue>();
        var caution = new List<DriveHealthIssue>();
        if (windowsHealthStatus == 2) bad.Add(DriveHealthIssue.WindowsUnhealthy);
        if (windowsHealthStatus == 1) caution.Add(DriveHealthIssue.WindowsWarning);
        if (failurePredicted) bad.Add(DriveHealthIssue.FailurePredicted);
        if (drive.PercentageUsed >= WearLimitPercent) bad.Add(DriveHealthIssue.WornOut);
        else if (drive.PercentageUsed >= NearWearLimitPercent) caution.Add(DriveHealthIssue.NearingWearLimit);
        if (uncorrectedErrors > 0) caution.Add(DriveHealthIssue.UncorrectedErrors);

        drive.Issues = bad.Concat(caution).ToList();
        bool anyReading = windowsHealthStatus is 0 or 1 or 2 || failurePredicted || drive.PercentageUsed is not null || uncorrectedErrors is not null;
        drive.Status = bad.Count > 0 ? DriveHealthStatus.Bad
            : caution.Count > 0 ? DriveHealthStatus.Caution
            : anyReading ? DriveHealthStatus.Good
            : DriveHealthStatus.Unknown;
    }

    /// <summary>Disk numbers whose SMART data predicts a failure, matched through their device ids.</summary>
    private static HashSet<int> FailurePredictedDisks()
    {
        var result = new HashSet<int>();
        var failing = Query("SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus", @"root\WMI")
            .Where(s => s["PredictFailure"] is true)
            .Select(s => s["InstanceName"]?.ToString() ?? string.Empty)
            .ToList();
        if (failing.Count == 0) return result;
        foreach (var drive in Query("SELECT Index, PNPDeviceID FROM Win32_DiskDrive"))
        {
            var pnp = drive["PNPDeviceID"]?.ToString();
            if (!string.IsNullOrEmpty(pnp) && failing.Any(f => f.StartsWith(pnp, StringComparison.OrdinalIgnoreCase)))
                result.Add(Convert.ToInt32(drive["Index"]));
        }

        return result;
    }

    private static T? Nullable<T>(object? value) where T : struct =>
        value is null ? null : (T)Convert.ChangeType(value, typeof(T));

    private static string Escape(string? value) => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
}
