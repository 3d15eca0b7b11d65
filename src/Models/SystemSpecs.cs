/*
 * Gathers the machine's hardware and firmware description in one object. Text fields start as
 * "Unknown" and numbers at zero, so fields that are never filled hold those defaults rather than
 * null. Storage devices and display panels are kept as lists that start empty.
 */
namespace GallaVia.Models;

public class SystemSpecs
{
    // Computer Identity
    public string Manufacturer { get; set; } = "Unknown";
    public string Model { get; set; } = "Unknown";
    public string OperatingSystem { get; set; } = "Unknown";
    /// <summary>
    /// How the OS is running, e.g. inside a virtual machine or off removable media.
    /// </summary>
    public string SystemType { get; set; } = "Unknown";

    // CPU
    public int CpuCores { get; set; }
    public int CpuThreads { get; set; }
    public double CpuMaxClockGHz { get; set; }
    public string CpuName { get; set; } = "Unknown";

    // RAM
    public double RamCapacityGB { get; set; }
    public int RamSpeedMHz { get; set; }
    public int RamModuleCount { get; set; }
    public string RamType { get; set; } = "Unknown";

    // GPU
    public string GpuName { get; set; } = "Unknown";
    public double GpuMemoryGB { get; set; }
    public string GpuDriverVersion { get; set; } = "Unknown";

    // storage
    public List<StorageDeviceInfo> StorageDevices { get; set; } = new();

    // Motherboard & BIOS
    public string MotherboardManufacturer { get; set; } = "Unknown";
    public string MotherboardModel { get; set; } = "Unknown";
    public string BiosManufacturer { get; set; } = "Unknown";
    public string BiosVersion { get; set; } = "Unknown";
    /// <summary>
    /// The only nullable field, so a missing release date stays null instead of taking a default
    /// date.
    /// </summary>
    public DateTime? BiosReleaseDate { get; set; }

    // Display
    public string DisplayResolution { get; set; } = "Unknown";
    public int DisplayRefreshRateHz { get; set; }
    /// <summary>
    /// Per-panel details, kept apart from the single resolution and refresh-rate values above.
    /// </summary>
    public List<DisplayPanelInfo> Displays { get; set; } = new();
}

/// <summary>
/// One entry of the StorageDevices list, with capacity in gigabytes.
/// </summary>
public class StorageDeviceInfo
{
    public string Model { get; set; } = "Unknown";
    public string MediaType { get; set; } = "Unknown"; // SSD, HDD
    public double CapacityGB { get; set; }
    public string InterfaceType { get; set; } = "Unknown"; // NVMe, SATA, USB
}
