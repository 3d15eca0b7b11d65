/*
 * Reads NVIDIA board telemetry through nvml.dll (installed with the NVIDIA driver). TryOpen binds
 * the NVML device whose PCI identifiers match the DXGI adapter under test and returns null when
 * the adapter is not NVIDIA, the library is absent or no device matches. Read polls one reading;
 * a field that NVML does not report stays null. DescribeReasons names the clock limit bits.
 */
using System.Runtime.InteropServices;
using GallaVia.Helpers;

namespace GallaVia.Services;

/// <summary>
/// Wraps one NVML device handle for the lifetime of a reader. TryOpen initialises NVML and keeps
/// that session open only when it returns a reader; Dispose ends it with nvmlShutdown. Every NVML
/// call returns an int status, and the code treats 0 as success and anything else as "no value".
/// The constructor reads the limits once per reader, while Read queries the changing values again
/// on every call.
/// </summary>
public sealed class NvmlReader : IDisposable
{
    private const int NvidiaVendorId = 0x10DE;
    /// <summary>
    /// These are the type arguments passed to the clock and temperature queries; the graphics clock
    /// is used for both the current and the maximum reading.
    /// </summary>
    private const int ClockGraphics = 0, ClockMemory = 2, TemperatureGpu = 0;

    /// <summary>
    /// DescribeReasons ORs these bits into a known mask of 0x1FF; any reason bit outside that mask
    /// is shown in hex instead of by name.
    /// </summary>
    private static readonly (ulong Bit, string Name)[] ReasonNames =
    [
        (0x01, "GpuIdle"), (0x02, "ApplicationsClocksSetting"), (0x04, "SwPowerCap"),
        (0x08, "HwSlowdown"), (0x10, "SyncBoost"), (0x20, "SwThermalSlowdown"),
        (0x40, "HwThermalSlowdown"), (0x80, "HwPowerBrakeSlowdown"), (0x100, "DisplayClockSetting"),
    ];

    /// <summary>
    /// The handle is only usable while the NVML session is open, which is why Read checks _disposed
    /// before touching it.
    /// </summary>
    private readonly IntPtr _device;
    private bool _disposed;

    public double? MaxGraphicsClockMHz { get; }
    public double? DefaultPowerLimitWatts { get; }
    public double? MaxPowerLimitWatts { get; }

    /// <summary>
    /// Each limit is left null when its query fails. Power values arrive in milliwatts, so a
    /// default limit of 250000 becomes 250.0 W.
    /// </summary>
    private NvmlReader(IntPtr device)
    {
        _device = device;
        if (nvmlDeviceGetMaxClockInfo(device, ClockGraphics, out var max) == 0) MaxGraphicsClockMHz = max;
        if (nvmlDeviceGetPowerManagementDefaultLimit(device, out var def) == 0) DefaultPowerLimitWatts = def / 1000.0;
        // The minimum limit is discarded; only the maximum is exposed.
        if (nvmlDeviceGetPowerManagementLimitConstraints(device, out _, out var maxLimit) == 0) MaxPowerLimitWatts = maxLimit / 1000.0;
    }

    public static NvmlReader? TryOpen(int vendorId, int deviceId, int subsystemId)
    {
        // Returning early here means nvml.dll is never loaded for other vendors.
        if (vendorId != NvidiaVendorId) return null;
        try
        {
            // A missing library surfaces here as DllNotFoundException, which the catch below
            // absorbs.
            if (nvmlInit_v2() != 0) return null;
            if (nvmlDeviceGetCount_v2(out var count) == 0)
            {
                for (uint i = 0; i < count; i++)
                {
                    if (nvmlDeviceGetHandleByIndex_v2(i, out var device) != 0) continue;
                    var pci = new PciInfo();
                    // The packed id is compared against (device << 16) | vendor, so a device id of
                    // 0x1234 gives 0x123410DE. A subsystem id of 0 accepts any subsystem.
                    if (nvmlDeviceGetPciInfo_v3(device, ref pci) != 0) continue;
                    // NVML packs the PCI ids as (device << 16) | vendor, the subsystem the same way.
                    if (pci.PciDeviceId == (uint)((deviceId << 16) | vendorId)
                        && (subsystemId == 0 || pci.PciSubSystemId == (uint)subsystemId))
                        return new NvmlReader(device);
                }
            }
            // This line is reached only when no device matched or the count failed, so it closes
            // the session that nvmlInit_v2 opened.
            nvmlShutdown();
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        // EntryPointNotFoundException covers a library that lacks one of the exported functions.
        return null;
    }

    public GpuTelemetryReading? Read()
    {
        if (_disposed) return null;
        // Each field comes from its own query, so one failed query leaves only that field null
        // instead of failing the whole reading.
        double? Value(int status, double value) => status == 0 ? value : null;
        var reasons = nvmlDeviceGetCurrentClocksThrottleReasons(_device, out var r) == 0 ? r : (ulong?)null;
        var pstate = nvmlDeviceGetPerformanceState(_device, out var p) == 0 ? p : (int?)null;
        return new GpuTelemetryReading
        {
            GraphicsClockMHz = Value(nvmlDeviceGetClockInfo(_device, ClockGraphics, out var g), g),
            MemoryClockMHz = Value(nvmlDeviceGetClockInfo(_device, ClockMemory, out var m), m),
            PowerWatts = Value(nvmlDeviceGetPowerUsage(_device, out var mw), mw / 1000.0),
            PowerLimitWatts = Value(nvmlDeviceGetEnforcedPowerLimit(_device, out var lim), lim / 1000.0),
            TemperatureCelsius = Value(nvmlDeviceGetTemperature(_device, TemperatureGpu, out var t), t),
            UtilizationPercent = Value(nvmlDeviceGetUtilizationRates(_device, out var u), u.Gpu),
            PerformanceState = pstate,
            ClockLimitReasons = reasons,
            Source = "NVML",
        };
    }

    public static string DescribeReasons(ulong reasons)
    {
        // A zero mask returns "None" rather than an empty string.
        if (reasons == 0) return "None";
        var names = ReasonNames.Where(n => (reasons & n.Bit) != 0).Select(n => n.Name).ToList();
        var known = ReasonNames.Aggregate(0UL, (a, n) => a | n.Bit);
        // For example, reasons 0x205 gives "GpuIdle, SwPowerCap, 0x200".
        if ((reasons & ~known) != 0) names.Add($"0x{reasons & ~known:X}");
        return string.Join(", ", names);
    }

    /// <summary>
    /// The flag keeps repeated calls from issuing a second nvmlShutdown for the single successful
    /// init.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        nvmlShutdown();
    }

    /// <summary>
    /// The field order and the fixed string sizes of 16 and 32 characters set the marshalled layout
    /// of the buffer filled by nvmlDeviceGetPciInfo_v3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct PciInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string BusIdLegacy;
        public uint Domain, Bus, Device, PciDeviceId, PciSubSystemId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string BusId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Utilization { public uint Gpu, Memory; }

    /// <summary>
    /// Every import returns the NVML status code, and results come back through out or ref
    /// parameters.
    /// </summary>
    private const string Nvml = "nvml.dll";
    [DllImport(Nvml)] private static extern int nvmlInit_v2();
    [DllImport(Nvml)] private static extern int nvmlShutdown();
    [DllImport(Nvml)] private static extern int nvmlDeviceGetCount_v2(out uint count);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetPciInfo_v3(IntPtr device, ref PciInfo pci);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetClockInfo(IntPtr device, int type, out uint mhz);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetMaxClockInfo(IntPtr device, int type, out uint mhz);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint milliwatts);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetEnforcedPowerLimit(IntPtr device, out uint milliwatts);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetPowerManagementDefaultLimit(IntPtr device, out uint milliwatts);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetPowerManagementLimitConstraints(IntPtr device, out uint min, out uint max);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint celsius);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Utilization utilization);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetPerformanceState(IntPtr device, out int state);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetCurrentClocksThrottleReasons(IntPtr device, out ulong reasons);
}
