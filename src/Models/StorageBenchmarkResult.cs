/*
 * Stores one storage benchmark's speeds, both as flat numbers and as per-test measurements,
 * together with the drive health report and a pass flag. Computed properties are left out of JSON.
 */
using System.Text.Json.Serialization;
namespace GallaVia.Models;

public class StorageTestMeasurement
{
    public double MBps { get; set; }
    public double Iops { get; set; }
    public double AverageLatencyMs { get; set; }

    [JsonIgnore]
    public double MiBps => MBps * 1_000_000.0 / (1024.0 * 1024.0);

    [JsonIgnore]
    public bool HasValue => MBps > 0;
}

public class StorageBenchmarkResult
{
    public string TargetFolder { get; set; } = string.Empty;
    
    // Legacy getters for backward compatibility
    public double SeqReadMBps { get; set; }
    public double SeqWriteMBps { get; set; }
    public double RandomReadMBps { get; set; }
    public double RandomWriteMBps { get; set; }
    public double RandomReadIOPS { get; set; }
    public double RandomWriteIOPS { get; set; }
    
    // New full measurement objects matching CDM
    public StorageTestMeasurement? SeqRead { get; set; }
    public StorageTestMeasurement? SeqWrite { get; set; }
    public StorageTestMeasurement? RandomQ32Read { get; set; }
    public StorageTestMeasurement? RandomQ32Write { get; set; }
    public StorageTestMeasurement? RandomQ1Read { get; set; }
    public StorageTestMeasurement? RandomQ1Write { get; set; }

    [JsonIgnore]
    public bool HasRandomQ1 => 
        (RandomQ1Read != null && RandomQ1Read.HasValue) || 
        (RandomQ1Write != null && RandomQ1Write.HasValue);

    [JsonIgnore]
    public bool HasDetails => SeqRead != null;
    
    public DriveHealthReport? DriveHealth { get; set; }
    
    public bool Passed { get; set; } = true;
    public double DurationSeconds { get; set; }
}
