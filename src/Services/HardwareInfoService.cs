/*
 * Describes the machine through WMI: the static specs once, and a live sensor snapshot on a timer.
 * Only what Windows itself reports is read (performance counters and thermal zones), and an
 * NVIDIA GPU's temperature, power and clock through NVML; a reading that neither offers stays 0.
 * Where WMI is missing, every query gives nothing and the specs keep their "Unknown" defaults.
 */
using System.Management;
using GallaVia.Helpers;
using GallaVia.Models;

namespace GallaVia.Services;

public interface IHardwareInfoService : IDisposable
{
    event EventHandler<SensorSnapshot>? SensorsUpdated;
    SystemSpecs GetStaticSpecs();
    SensorSnapshot GetLiveSensorSnapshot();
    void StartLiveMonitoring(TimeSpan interval);
}

public sealed class HardwareInfoService : IHardwareInfoService
{
    internal const string StorageScope = @"root\Microsoft\Windows\Storage";
    private readonly Lazy<NvmlReader?> _nvml = new(OpenNvml);
    private Timer? _timer;
    private int _sampling;

    public event EventHandler<SensorSnapshot>? SensorsUpdated;

    public SystemSpecs GetStaticSpecs()
    {
        var specs = new SystemSpecs();
        foreach (var cs in Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
        {
            specs.Manufacturer = Text(cs["Manufacturer"], specs.Manufacturer);
            specs.Model = Text(cs["Model"], specs.Model);
        }

        foreach (var os in Query("SELECT Caption, Version FROM Win32_OperatingSystem"))
            specs.OperatingSystem = $"{Text(os["Caption"], "Windows")} ({os["Version"]})";

        foreach (var cpu in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
        {
            specs.CpuName = Text(cpu["Name"], specs.CpuName);
            specs.CpuCores += Convert.ToInt32(cpu["NumberOfCores"] ?? 0);
            specs.CpuThreads += Convert.ToInt32(cpu["NumberOfLogicalProcessors"] ?? 0);
            specs.CpuMaxClockGHz = Convert.ToDouble(cpu["MaxClockSpeed"] ?? 0) / 1000.0;
        }

        foreach (var module in Query("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
        {
            specs.RamModuleCount++;
            specs.RamCapacityGB += Convert.ToDouble(module["Capacity"] ?? 0) / (1024.0 * 1024 * 1024);
            specs.RamSpeedMHz = Math.Max(specs.RamSpeedMHz, Convert.ToInt32(module["ConfiguredClockSpeed"] ?? module["Speed"] ?? 0));
            specs.RamType = MemoryTypeName(Convert.ToInt32(module["SMBIOSMemoryType"] ?? 0)) ?? specs.RamType;
        }

        // The adapter with the most memory is taken as the main GPU (a discrete card over the
        // integrated one).
        foreach (var gpu in Query("SELECT Name, AdapterRAM, DriverVersion, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
        {
            double memoryGb = Convert.ToDouble(gpu["AdapterRAM"] ?? 0) / (1024.0 * 1024 * 1024);
            if (specs.GpuName == "Unknown" || memoryGb > specs.GpuMemoryGB)
            {
                specs.GpuName = Text(gpu["Name"], specs.GpuName);
                specs.GpuMemoryGB = memoryGb;
                specs.GpuDriverVersion = Text(gpu["DriverVersion"], specs.GpuDriverVersion);
            }

            if (gpu["CurrentHorizontalResolution"] is not null && specs.DisplayResolution == "Unknown")
            {
                specs.DisplayResolution = $"{gpu["CurrentHorizontalResolution"]}x{gpu["CurrentVerticalResolution"]}";
                specs.DisplayRefreshRateHz = Convert.ToInt32(gpu["CurrentRefreshRate"] ?? 0);
            }
        }

        foreach (var board in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        {
            specs.MotherboardManufacturer = Text(board["Manufacturer"], specs.MotherboardManufacturer);
            specs.MotherboardModel = Text(board["Product"], specs.MotherboardModel);
        }

        foreach (var bios in Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
        {
            specs.BiosManufacturer = Text(bios["Manufacturer"], specs.BiosManufacturer);
            specs.BiosVersion = Text(bios["SMBIOSBIOSVersion"], specs.BiosVersion);
            if (bios["ReleaseDate"] is string date)
                specs.BiosReleaseDate = ManagementDateTimeConverter.ToDateTime(date);
        }

        foreach (var disk in Query("SELECT FriendlyName, MediaType, BusType, Size FROM MSFT_PhysicalDisk", StorageScope))
        {
            specs.StorageDevices.Add(new StorageDeviceInfo
            {
                Model = Text(disk["FriendlyName"], "Unknown"),
                MediaType = MediaTypeName(disk["MediaType"]),
                CapacityGB = Convert.ToDouble(disk["Size"] ?? 0) / (1024.0 * 1024 * 1024),
                InterfaceType = BusTypeName(disk["BusType"]),
            });
        }

        if (OperatingSystem.IsWindows())
            specs.Displays = DisplayInfoService.ReadDisplays();
        return specs;
    }

    public SensorSnapshot GetLiveSensorSnapshot()
    {
        var snapshot = new SensorSnapshot();
        foreach (var cpu in Query("SELECT PercentProcessorTime, PercentProcessorPerformance, ProcessorFrequency FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name = '_Total'"))
        {
            snapshot.CpuLoadPercent = Convert.ToDouble(cpu["PercentProcessorTime"] ?? 0);
            snapshot.CpuClockMHz = Convert.ToDouble(cpu["ProcessorFrequency"] ?? 0) * Convert.ToDouble(cpu["PercentProcessorPerformance"] ?? 0) / 100.0;
        }

        // Thermal zones report tenths of a kelvin; the hottest zone stands for the CPU.
        foreach (var zone in Query("SELECT HighPrecisionTemperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation"))
        {
            double celsius = Convert.ToDouble(zone["HighPrecisionTemperature"] ?? 0) / 10.0 - 273.15;
            if (celsius > snapshot.CpuTemperatureCelsius) snapshot.CpuTemperatureCelsius = Math.Round(celsius, 1);
        }

        double gpuLoad = 0;
        foreach (var engine in Query("SELECT UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine WHERE Name LIKE '%engtype_3D'"))
            gpuLoad += Convert.ToDouble(engine["UtilizationPercentage"] ?? 0);
        snapshot.GpuLoadPercent = Math.Min(gpuLoad, 100);
        if (_nvml.Value?.Read() is { } gpu)
        {
            snapshot.GpuTemperatureCelsius = gpu.TemperatureCelsius ?? 0;
            snapshot.GpuPackagePowerWatts = gpu.PowerWatts ?? 0;
            snapshot.GpuClockMHz = gpu.GraphicsClockMHz ?? 0;
        }

        foreach (var os in Query("SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem"))
        {
            double total = Convert.ToDouble(os["TotalVisibleMemorySize"] ?? 0);
            if (total > 0) snapshot.RamLoadPercent = Math.Round((1 - Convert.ToDouble(os["FreePhysicalMemory"] ?? 0) / total) * 100, 1);
        }

        return snapshot;
    }

    public void StartLiveMonitoring(TimeSpan interval)
    {
        _timer?.Dispose();
        _timer = new Timer(_ =>
        {
            // A slow WMI read skips the next tick instead of piling up.
            if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
            try { SensorsUpdated?.Invoke(this, GetLiveSensorSnapshot()); }
            finally { Interlocked.Exchange(ref _sampling, 0); }
        }, null, TimeSpan.Zero, interval);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        if (_nvml.IsValueCreated) _nvml.Value?.Dispose();
    }

    /// <summary>NVML for the GPU under test, matched by its PCI ids; null where it is not an NVIDIA GPU.</summary>
    private static NvmlReader? OpenNvml() => GpuAdapterLocator.HighPerformance is { } gpu
        ? NvmlReader.TryOpen((int)gpu.VendorId, (int)gpu.DeviceId, (int)gpu.SubsystemId)
        : null;

    private static string? MemoryTypeName(int smbiosType) => smbiosType switch
    {
        20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 29 => "LPDDR3",
        30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", _ => null,
    };

    /// <summary>MSFT_PhysicalDisk's MediaType and BusType codes as the specs and drive health name them.</summary>
    internal static string MediaTypeName(object? code) =>
        Convert.ToInt32(code ?? 0) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unknown" };

    internal static string BusTypeName(object? code) =>
        Convert.ToInt32(code ?? 0) switch { 7 => "USB", 11 => "SATA", 17 => "NVMe", 10 => "SAS", 8 => "RAID", _ => "Unknown" };

    private static string Text(object? value, string fallback) =>
        value is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : fallback;

    /// <summary>The rows of a WMI query; none where WMI or the class is not there.</summary>
    internal static List<ManagementBaseObject> Query(string wql, string scope = @"root\cimv2")
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            return new List<ManagementBaseObject>();
        }
    }
}
