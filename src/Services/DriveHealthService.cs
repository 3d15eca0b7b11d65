/*
 * Reads each physical disk's health through the storage WMI classes: Windows' own health verdict
 * (MSFT_PhysicalDisk), its reliability counters (wear, temperature, hours, uncorrected errors) and
 * SMART's failure prediction (MSStorageDriver_FailurePredictStatus), and for an NVMe drive its
 * SMART / health information log (spare, critical warnings, media errors, unsafe shutdowns, data
 * written). Evaluate turns those readings into the drive's issues and status; a drive that reports
 * nothing stays Unknown.
 */
using System.Buffers.Binary;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using GallaVia.Models;
using static GallaVia.Services.HardwareInfoService;
using static GallaVia.Services.StorageBenchmarkEngine;

namespace GallaVia.Services;

public interface IDriveHealthService
{
    DriveHealthReport Check();
}

public sealed class DriveHealthService : IDriveHealthService
{
    private const int WearLimitPercent = 100;
    private const int NearWearLimitPercent = 90;
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int NvmeLogBytes = 512;
    /// <summary>STORAGE_PROPERTY_QUERY's property id and query type, then STORAGE_PROTOCOL_SPECIFIC_DATA.</summary>
    private const int QueryHeaderBytes = 8, ProtocolDataBytes = 40;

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

            if (drive.BusType == "NVMe" && ReadNvmeHealthLog(drive.DiskNumber) is { } log)
                ApplyNvmeHealthLog(drive, log);

            Evaluate(drive, Convert.ToInt32(disk["HealthStatus"] ?? 5), predicted.Contains(drive.DiskNumber), uncorrected);
            report.Drives.Add(drive);
        }

        report.Drives.Sort((a, b) => a.DiskNumber.CompareTo(b.DiskNumber));
        return report;
    }

    /// <summary>
    /// The rules: Windows' "unhealthy", a SMART failure prediction, wear at its limit, spare below
    /// its threshold, degraded reliability or a read-only drive make a drive Bad; Windows'
    /// "warning", wear near its limit, an over-temperature or backup warning, media errors or
    /// uncorrected errors make it Caution. A drive with no verdict from Windows (5 = unknown) and no
    /// counters stays Unknown.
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
        // NVMe's critical warning bits: 0 spare, 1 temperature, 2 reliability, 3 read-only, 4 backup.
        int warning = drive.CriticalWarning ?? 0;
        if ((warning & 0x01) != 0 || drive.AvailableSparePercent < drive.AvailableSpareThresholdPercent) bad.Add(DriveHealthIssue.SpareBelowThreshold);
        if ((warning & 0x04) != 0) bad.Add(DriveHealthIssue.ReliabilityDegraded);
        if ((warning & 0x08) != 0) bad.Add(DriveHealthIssue.ReadOnly);
        if ((warning & 0x02) != 0) caution.Add(DriveHealthIssue.Overheated);
        if ((warning & 0x10) != 0) caution.Add(DriveHealthIssue.BackupFailed);
        if (drive.MediaErrors > 0) caution.Add(DriveHealthIssue.MediaErrors);
        if (uncorrectedErrors > 0) caution.Add(DriveHealthIssue.UncorrectedErrors);

        drive.Issues = bad.Concat(caution).ToList();
        bool anyReading = windowsHealthStatus is 0 or 1 or 2 || failurePredicted || drive.PercentageUsed is not null
            || uncorrectedErrors is not null || drive.CriticalWarning is not null;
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

    /// <summary>Fills the readings held in an NVMe SMART / health information log page (02h).</summary>
    internal static void ApplyNvmeHealthLog(DriveHealthInfo drive, ReadOnlySpan<byte> log)
    {
        // The counters are 128-bit little-endian; a data unit is a thousand 512-byte blocks.
        UInt128 Counter(ReadOnlySpan<byte> page, int at) => BinaryPrimitives.ReadUInt128LittleEndian(page.Slice(at, 16));
        drive.CriticalWarning = log[0];
        drive.AvailableSparePercent = log[3];
        drive.AvailableSpareThresholdPercent = log[4];
        drive.DataWrittenTb = (double)Counter(log, 48) * 512_000 / 1e12;
        drive.UnsafeShutdowns = (long)Counter(log, 144);
        drive.MediaErrors = (long)Counter(log, 160);
    }

    /// <summary>
    /// The NVMe health log through IOCTL_STORAGE_QUERY_PROPERTY with the protocol-specific
    /// property; null where the drive or the system does not give it. Read and write access is
    /// asked first, then none, which is enough on some systems without administrator rights.
    /// </summary>
    private static byte[]? ReadNvmeHealthLog(int diskNumber)
    {
        if (!OperatingSystem.IsWindows() || diskNumber < 0) return null;
        uint[] query =
        [
            50, 0,                                  // StorageDeviceProtocolSpecificProperty, PropertyStandardQuery
            3, 2, 2, 0,                             // NVMe, a log page, page 02h, no sub-value
            ProtocolDataBytes, NvmeLogBytes, 0, 0, 0, 0, // where the page goes and its length
        ];
        foreach (uint access in new[] { GenericRead | GenericWrite, 0u })
        {
            using var handle = CreateFileW($@"\\.\PhysicalDrive{diskNumber}", access, 3, 0, OpenExisting, 0, 0); // shared read and write
            if (handle.IsInvalid) continue;
            var buffer = new byte[QueryHeaderBytes + ProtocolDataBytes + NvmeLogBytes];
            Buffer.BlockCopy(query, 0, buffer, 0, query.Length * sizeof(uint));
            if (!DeviceIoControl(handle, IoctlStorageQueryProperty, buffer, buffer.Length, buffer, buffer.Length, out _, 0)) continue;
            // The answer is STORAGE_PROTOCOL_DATA_DESCRIPTOR: version and size, then the protocol
            // data, whose offset counts from its own start.
            int offset = QueryHeaderBytes + BitConverter.ToInt32(buffer, QueryHeaderBytes + 16);
            if (BitConverter.ToInt32(buffer, QueryHeaderBytes + 20) >= NvmeLogBytes && offset + NvmeLogBytes <= buffer.Length)
                return buffer[offset..(offset + NvmeLogBytes)];
        }

        return null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    private static T? Nullable<T>(object? value) where T : struct =>
        value is null ? null : (T)Convert.ChangeType(value, typeof(T));

    private static string Escape(string? value) => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
}
