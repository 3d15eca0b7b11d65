/*
 * Writes test patterns over a block of memory and reads each back. Every pass fills the block
 * with one 64-bit pattern, then verifies it word by word; a word that reads back different counts
 * as one error. Write and read throughput are averaged over all passes.
 */
using System.Diagnostics;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.Services;

public interface IMemoryTestEngine
{
    Task<MemoryTestResult> RunMemoryTestAsync(IProgress<MemoryTestProgress> progress, CancellationToken cancellationToken);
}

public sealed class MemoryTestEngine : IMemoryTestEngine
{
    /// <summary>All zeros, all ones, and the two alternating bit patterns.</summary>
    private static readonly ulong[] Patterns = { 0x0000000000000000, 0xFFFFFFFFFFFFFFFF, 0xAAAAAAAAAAAAAAAA, 0x5555555555555555 };
    private const long MaxBlockBytes = 1L << 30;

    private readonly long? _blockBytes;

    /// <param name="blockBytes">Size of the tested block; by default a quarter of the memory free to the app, at most 1 GiB.</param>
    public MemoryTestEngine(long? blockBytes = null) => _blockBytes = blockBytes;

    public Task<MemoryTestResult> RunMemoryTestAsync(IProgress<MemoryTestProgress> progress, CancellationToken cancellationToken) =>
        Task.Run(() => Run(progress, cancellationToken), cancellationToken);

    private MemoryTestResult Run(IProgress<MemoryTestProgress> progress, CancellationToken token)
    {
        long bytes = _blockBytes ?? Math.Min(MaxBlockBytes, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 4);
        var block = GC.AllocateUninitializedArray<ulong>((int)Math.Max(1, bytes / sizeof(ulong)));
        // Touched once, untimed, so the system commits the fresh block before the first timed write.
        block.AsSpan().Clear();
        long tested = (long)block.Length * sizeof(ulong);
        var total = Stopwatch.StartNew();
        double writeSeconds = 0, readSeconds = 0;
        long errors = 0;
        int steps = Patterns.Length * 2;

        for (int pass = 0; pass < Patterns.Length; pass++)
        {
            ulong pattern = Patterns[pass];
            Report(progress, total, pass * 2, steps, Loc.F("Ram.PhaseWrite", pass + 1, Patterns.Length, pattern.ToString("X16")));
            var clock = Stopwatch.StartNew();
            Span<ulong> span = block;
            span.Fill(pattern);
            writeSeconds += clock.Elapsed.TotalSeconds;
            token.ThrowIfCancellationRequested();

            Report(progress, total, pass * 2 + 1, steps, Loc.F("Ram.PhaseVerify", pass + 1, Patterns.Length, pattern.ToString("X16")));
            clock.Restart();
            for (int i = 0; i < block.Length; i++)
            {
                if (block[i] != pattern) errors++;
            }

            readSeconds += clock.Elapsed.TotalSeconds;
            token.ThrowIfCancellationRequested();
        }

        double megabytes = tested * (double)Patterns.Length / (1024 * 1024);
        var result = new MemoryTestResult
        {
            TestedBytes = tested,
            AverageWriteThroughputMBps = writeSeconds > 0 ? Math.Round(megabytes / writeSeconds, 1) : 0,
            AverageReadThroughputMBps = readSeconds > 0 ? Math.Round(megabytes / readSeconds, 1) : 0,
            ErrorsDetected = errors,
            Passed = errors == 0,
            DurationSeconds = total.Elapsed.TotalSeconds,
        };
        progress.Report(new MemoryTestProgress { ElapsedSeconds = result.DurationSeconds, TotalDurationSeconds = result.DurationSeconds, CurrentPhase = string.Empty });
        return result;
    }

    /// <summary>The total is estimated from the steps done so far, so the bar moves evenly.</summary>
    private static void Report(IProgress<MemoryTestProgress> progress, Stopwatch total, int done, int steps, string phase)
    {
        double elapsed = total.Elapsed.TotalSeconds;
        progress.Report(new MemoryTestProgress
        {
            ElapsedSeconds = elapsed,
            TotalDurationSeconds = done == 0 ? 0 : elapsed / done * steps,
            CurrentPhase = phase,
        });
    }
}
