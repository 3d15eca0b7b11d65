/*
 * Reports storage benchmark progress; 30 of 60 seconds gives 50 percent, the value is capped at
 * 100, and a zero total gives 0.
 */
namespace GallaVia.Models;

public class StorageBenchmarkProgress
{
    public string CurrentPhase { get; set; } = string.Empty;
    public double CurrentThroughputMBps { get; set; }
    public double ElapsedSeconds { get; set; }
    public double TotalDurationSeconds { get; set; }

    public double PercentComplete =>
        TotalDurationSeconds > 0
            ? Math.Min(100, ElapsedSeconds / TotalDurationSeconds * 100)
            : 0;
}
