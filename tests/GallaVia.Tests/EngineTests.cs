using System.Reflection;
using GallaVia.Models;
using GallaVia.Services;
using Xunit;

namespace GallaVia.Tests;

public class EngineTests
{
    [Fact]
    public async Task TheMemoryTestWritesAndVerifiesEveryPattern()
    {
        var progress = new Collect<MemoryTestProgress>();
        // 64 << 20 is 67,108,864 bytes, which TestedBytes must report back exactly.
        var result = await new MemoryTestEngine(64 << 20).RunMemoryTestAsync(progress, CancellationToken.None);
        Assert.True(result.Passed);
        Assert.Equal(0, result.ErrorsDetected);
        Assert.Equal(64 << 20, result.TestedBytes);
        // A fresh block's first timed write must not pay for committing it (then it runs at a
        // fraction of the read speed instead of above it).
        Assert.True(result.AverageWriteThroughputMBps > result.AverageReadThroughputMBps / 2);
        Assert.Equal(9, progress.Items.Count);

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // The token is already cancelled before the call, so this run is expected to end in a
        // cancellation exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new MemoryTestEngine(1 << 20).RunMemoryTestAsync(progress, cancelled.Token));
    }

    [Fact]
    public void DriveHealthFollowsTheWorstReading()
    {
        DriveHealthInfo Rate(int windows, bool predicted, int? wear, long? errors)
        {
            var drive = new DriveHealthInfo { PercentageUsed = wear };
            DriveHealthService.Evaluate(drive, windows, predicted, errors);
            return drive;
        }

        // The worst reading decides the status. The first reading alone at 5 stays Unknown, while
        // 0 with 12% wear and no errors rates Good. A reading of 1 adds a WindowsWarning issue;
        // 95% wear with errors is Caution, and predicted failure with 100% wear is Bad.
        Assert.Equal(DriveHealthStatus.Unknown, Rate(5, false, null, null).Status);
        Assert.Equal(DriveHealthStatus.Good, Rate(0, false, 12, 0).Status);
        var worn = Rate(1, false, 95, 3);
        Assert.Equal(DriveHealthStatus.Caution, worn.Status);
        Assert.Equal([DriveHealthIssue.WindowsWarning, DriveHealthIssue.NearingWearLimit, DriveHealthIssue.UncorrectedErrors], worn.Issues);
        var failing = Rate(1, true, 100, null);
        Assert.Equal(DriveHealthStatus.Bad, failing.Status);
        Assert.Equal([DriveHealthIssue.FailurePredicted, DriveHealthIssue.WornOut, DriveHealthIssue.WindowsWarning], failing.Issues);

        // An NVMe drive's own health log page (02h).
        DriveHealthInfo FromLog(byte warning, byte spare, long mediaErrors)
        {
            var log = new byte[512];
            (log[0], log[3], log[4]) = (warning, spare, 10);
            // NVMe counts data units of 512,000 bytes, so 2,000,000 units are 1.024 × 10^12 bytes,
            // the 1.024 TB asserted below.
            BitConverter.GetBytes(2_000_000L).CopyTo(log, 48);             // data units written
            BitConverter.GetBytes(7L).CopyTo(log, 144);                    // unsafe shutdowns
            // Media and data-integrity errors sit at offset 160.
            BitConverter.GetBytes(mediaErrors).CopyTo(log, 160);
            var drive = new DriveHealthInfo();
            DriveHealthService.ApplyNvmeHealthLog(drive, log);
            DriveHealthService.Evaluate(drive, 5, false, null);
            return drive;
        }

        var healthy = FromLog(0, 100, 0);
        Assert.Equal(DriveHealthStatus.Good, healthy.Status);
        Assert.Equal((100, 10, 1.024, 7L, 0L), (healthy.AvailableSparePercent, healthy.AvailableSpareThresholdPercent, healthy.DataWrittenTb, healthy.UnsafeShutdowns, healthy.MediaErrors));
        // Warning 0x09 sets bits 0 and 3, spare below threshold and read-only media. The 5% spare
        // is also under the 10% threshold, and with two media errors the drive rates Bad.
        var spent = FromLog(0x09, 5, 2);
        Assert.Equal(DriveHealthStatus.Bad, spent.Status);
        Assert.Equal([DriveHealthIssue.SpareBelowThreshold, DriveHealthIssue.ReadOnly, DriveHealthIssue.MediaErrors], spent.Issues);
    }

    [Fact]
    public void ASecondCopyHandsItsArgumentsToTheFirst()
    {
        // Synchronous on purpose: the mutex belongs to the thread that took it, as the UI thread does in the app.
        using var first = new SingleInstanceManager();
        Assert.True(first.TryAcquire());
        var received = new TaskCompletionSource<string[]>();
        first.ActivationArgsReceived += (_, args) => received.TrySetResult(args);
        // The handler is attached before listening starts, so an early hand-off cannot be missed.
        first.StartListening();

        // The second copy runs on a pool thread because a mutex can be taken again by the thread
        // that already owns it, so trying from the test thread could succeed.
        Task.Run(() =>
        {
            using var second = new SingleInstanceManager();
            Assert.False(second.TryAcquire());
            SingleInstanceManager.ForwardArgsToPrimaryInstance(["weldavan-desktop:?code=1&state=2"]);
        }).Wait();
        // The 10-second limit turns a lost hand-off into a failure instead of a hang.
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(["weldavan-desktop:?code=1&state=2"], received.Task.Result);
    }

    /// <summary>
    /// Single throws when the assembly holds no metadata entry with this key, or more than one.
    /// </summary>
    private static readonly string StandIn = typeof(EngineTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "ExternalBenchmarkStandIn").Value!;

    [Fact]
    public async Task ExternalProgramsAreRunAndTheirOutputRead()
    {
        var service = new ExternalBenchmarkService();
        var progress = new Collect<ExternalBenchmarkProgress>();
        Assert.True(await service.RunCinebenchCpuSingleCoreAsync(StandIn, progress, CancellationToken.None) > 0);
        Assert.Contains(progress.Items, p => p.StatusText.StartsWith("CB "));

        // The stand-in uploads nothing, so no result link comes back: the upload failed.
        var failed = await Assert.ThrowsAsync<GeekbenchUploadFailedException>(() => service.RunGeekbenchCpuAsync(StandIn, progress, CancellationToken.None));
        Assert.Contains("Upload failed", failed.Message);

        // The source cancels itself after 50 ms, so the GPU run is expected to end in cancellation
        // rather than complete.
        using var stop = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.RunCinebenchGpuAsync(StandIn, progress, stop.Token));

        // The result-link check is expected to accept only https on exactly the expected host, not
        // a host that merely begins with it. The result id must also be numeric rather than a word
        // such as latest.
        Assert.True(ExternalBenchmarkService.IsGeekbenchResultUrl("https://browser.geekbench.com/v6/cpu/12345"));
        Assert.False(ExternalBenchmarkService.IsGeekbenchResultUrl("http://browser.geekbench.com/v6/cpu/12345"));
        Assert.False(ExternalBenchmarkService.IsGeekbenchResultUrl("https://browser.geekbench.com.evil.test/v6/cpu/12345"));
        Assert.False(ExternalBenchmarkService.IsGeekbenchResultUrl("https://browser.geekbench.com/v6/cpu/latest"));
    }
}
