/*
 * Sets up and runs a storage benchmark against a fixed 1 GiB test file. EnsureTargetIsUsable
 * rejects a bad folder before anything is written, and PrepareFileAsync fills the test file once.
 * Three runners measure the profiles, and each keeps the fastest of RunsPerTest runs. Sequential
 * profiles use RandomAccess async I/O from QueueDepth worker tasks that share one Counters object
 * and one Stopwatch. RunRandomTest builds a completion port, an OVERLAPPED array and buffers for
 * RunRandomPass, while RunRandomQ1Test makes one blocking call at a time. Win32 errors go through
 * Win32Failure, which turns known codes into a categorized StorageBenchmarkException.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using GallaVia.Helpers;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.Services;

// --- STORAGE SPEED DIAGNOSTICS ---
// Measures sequential and 4K random throughput against a user-chosen folder. The test file
// is a fixed 1 GiB; only the folder is configurable, so results stay comparable.
public sealed partial class StorageBenchmarkEngine : IStorageBenchmarkEngine
{
    // Test-file size, fixed: see the class note.
    private const long TestFileSizeBytes = 1L * 1024 * 1024 * 1024;

    // Sector alignment for unbuffered I/O: FILE_FLAG_NO_BUFFERING demands that sizes and
    // offsets be a multiple of the volume's sector size.
    private const int SectorAlignment = 4096;

    // Runs per test; the best run wins.
    public const int RunsPerTest = 5;

    // Write source: a buffer each write is cut from at a rotating slice offset.
    private const int WriteSourceBytes = 64 * 1024 * 1024;

    // Preparation writes go in 1 MiB blocks.
    private const int PrepareBlockSize = 1024 * 1024;

    /// <summary>
    /// Throttle for live progress: the sequential monitor wakes at least this often, and the
    /// queue-depth-1 loop converts it to Stopwatch ticks.
    /// </summary>
    private const int ProgressIntervalMs = 200;
    private const double EstimatedPrepareSeconds = 2.0;
    /// <summary>
    /// Decimal megabytes, so 1 MiB of transfer counts as 1.048576 MB in every MBps value and in the
    /// free-space message.
    /// </summary>
    public const double BytesPerMegabyte = 1_000_000.0;

    // Free space required on top of the test file itself.
    private const long FreeSpaceMarginBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Win32 system error codes under their usual names; those from ErrorInvalidFunction on are
    /// what ClassifyWin32Error maps to failure categories.
    /// </summary>
    private const int ErrorIoPending = 997;
    private const int WaitTimeout = 258;
    private const int ErrorInvalidFunction = 1;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;
    private const int ErrorWriteProtect = 19;
    private const int ErrorNotReady = 21;
    private const int ErrorSharingViolation = 32;
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorNotSupported = 50;
    private const int ErrorInvalidParameter = 87;
    private const int ErrorDiskFull = 112;

    /// <summary>
    /// CreateFile access rights, dispositions and flags; OpenExisting fails when the file is
    /// missing, and FileFlagOverlapped makes ReadFile/WriteFile return before the transfer ends.
    /// </summary>
    internal const uint GenericRead = 0x80000000;
    internal const uint GenericWrite = 0x40000000;
    private const uint CreateAlways = 2;
    internal const uint OpenExisting = 3;
    private const uint FileAttributeNormal = 0x80;
    private const uint FileFlagOverlapped = 0x40000000;
    private const uint FileFlagNoBuffering = 0x20000000;

    // A small bounded pause between tests.
    private static readonly TimeSpan SettleInterval = TimeSpan.FromSeconds(3.0);
    // Each timed run lasts this long.
    public static readonly TimeSpan MeasureDuration = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Block sizes are multiples of SectorAlignment and divide both the test file and the write
    /// source evenly; the third value is the queue depth.
    /// </summary>
    private static readonly TestProfile SequentialRead = new("Ssd.Phase.SeqRead", 1024 * 1024, 8, IsWrite: false, IsRandom: false);
    private static readonly TestProfile SequentialWrite = new("Ssd.Phase.SeqWrite", 1024 * 1024, 8, IsWrite: true, IsRandom: false);
    private static readonly TestProfile RandomRead = new("Ssd.Phase.RndRead", 4096, 32, IsWrite: false, IsRandom: true);
    private static readonly TestProfile RandomWrite = new("Ssd.Phase.RndWrite", 4096, 32, IsWrite: true, IsRandom: true);
    private static readonly TestProfile RandomQ1Read = new("Ssd.Phase.Rnd1Read", 4096, 1, IsWrite: false, IsRandom: true);
    private static readonly TestProfile RandomQ1Write = new("Ssd.Phase.Rnd1Write", 4096, 1, IsWrite: true, IsRandom: true);

    private static readonly TestProfile[] Profiles =
    [
        SequentialRead, SequentialWrite, RandomRead, RandomWrite, RandomQ1Read, RandomQ1Write
    ];

    /// <summary>
    /// INVALID_HANDLE_VALUE; passed as the file handle, it makes CreateIoCompletionPort create a
    /// new port with no file bound.
    /// </summary>
    private static readonly nint InvalidHandleValue = -1;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the failure code; a failed open comes back
    /// as an invalid SafeFileHandle, not an exception.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    /// <summary>
    /// Returns zero on failure; given an existing port it binds the file handle to that port
    /// instead of creating one.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateIoCompletionPort(
        nint fileHandle,
        nint existingCompletionPort,
        nuint completionKey,
        uint numberOfConcurrentThreads);

    /// <summary>
    /// The NativeOverlapped carries the 64-bit file offset and, on an overlapped handle, identifies
    /// the request in its completion packet.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool ReadFile(
        SafeFileHandle hFile,
        byte* lpBuffer,
        uint nNumberOfBytesToRead,
        nint lpNumberOfBytesRead,
        NativeOverlapped* lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool WriteFile(
        SafeFileHandle hFile,
        byte* lpBuffer,
        uint nNumberOfBytesToWrite,
        nint lpNumberOfBytesWritten,
        NativeOverlapped* lpOverlapped);

    /// <summary>
    /// Dequeues up to ulCount completion packets into the entries array in one call; returns false
    /// when the wait ends with none.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool GetQueuedCompletionStatusEx(
        nint completionPort,
        OverlappedEntry* lpCompletionPortEntries,
        uint ulCount,
        out uint ulNumEntriesRemoved,
        uint dwMilliseconds,
        bool fAlertable);

    /// <summary>
    /// A zero lpOverlapped cancels every outstanding request on the handle, whichever thread issued
    /// it; cancelled requests still post a completion.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle hFile, nint lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    private sealed record TestProfile(string PhaseKey, int BlockSize, int QueueDepth, bool IsWrite, bool IsRandom);

    private readonly record struct RunMeasurement(double MBps, double Iops, double LatencyMs)
    {
        public StorageTestMeasurement ToModel() => new()
        {
            MBps = MBps,
            Iops = Iops,
            AverageLatencyMs = LatencyMs
        };
    }

    /// <summary>
    /// Shared by all worker tasks of one sequential run and changed only through Interlocked, which
    /// needs fields it can take by ref.
    /// </summary>
    private sealed class Counters
    {
        public long Bytes;
        public long Operations;
        public long LatencyTicks;
        /// <summary>
        /// Both cursors start at -1 so the first Interlocked.Increment hands out 0.
        /// </summary>
        public long NextSequentialUnit = -1;
        public long NextSourceSlice = -1;
    }

    // Reports the phase being measured and its running throughput, together with progress
    // toward the whole pass.
    private sealed class ProgressReporter
    {
        private readonly IProgress<StorageBenchmarkProgress>? _progress;
        private readonly Stopwatch _overall;
        private readonly double _plannedSeconds;

        public ProgressReporter(IProgress<StorageBenchmarkProgress>? progress, Stopwatch overall, double plannedSeconds)
        {
            _progress = progress;
            _overall = overall;
            _plannedSeconds = plannedSeconds;
        }

        /// <summary>
        /// TotalDurationSeconds never drops below elapsed time: planned 180 s with 190 s elapsed
        /// reports 190 for both.
        /// </summary>
        public void Report(string phase, double throughputMBps)
        {
            _progress?.Report(new StorageBenchmarkProgress
            {
                CurrentPhase = phase,
                CurrentThroughputMBps = throughputMBps,
                ElapsedSeconds = _overall.Elapsed.TotalSeconds,
                TotalDurationSeconds = Math.Max(_plannedSeconds, _overall.Elapsed.TotalSeconds)
            });
        }
    }

    // Sector-aligned native memory, usable both as a raw pointer and as Memory<byte>.
    private sealed unsafe class AlignedBuffer : MemoryManager<byte>
    {
        private void* _pointer;
        private readonly int _length;

        public AlignedBuffer(int length, int alignment)
        {
            _length = length;
            _pointer = NativeMemory.AlignedAlloc((nuint)length, (nuint)alignment);
        }

        public byte* Pointer => (byte*)_pointer;

        public override Memory<byte> Memory => CreateMemory(_length);

        public override Span<byte> GetSpan() => new(_pointer, _length);

        /// <summary>
        /// Native memory never moves, so pinning just hands out the address and Unpin has nothing
        /// to undo.
        /// </summary>
        public override MemoryHandle Pin(int elementIndex = 0)
        {
            // The uint cast turns a negative index into a huge value, so one comparison rejects
            // both negative and past-end indexes; _length itself is allowed.
            if ((uint)elementIndex > (uint)_length)
            {
                throw new ArgumentOutOfRangeException(nameof(elementIndex));
            }

            return new MemoryHandle((byte*)_pointer + elementIndex);
        }

        public override void Unpin()
        {
        }

        /// <summary>
        /// Only unmanaged memory is held, so disposing doesn't matter; the null check makes a
        /// second Dispose free nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_pointer == null)
            {
                return;
            }

            NativeMemory.AlignedFree(_pointer);
            _pointer = null;
        }
    }

    /// <summary>
    /// Field order and types mirror Win32 OVERLAPPED_ENTRY so GetQueuedCompletionStatusEx can fill
    /// an array of these directly.
    /// </summary>
    private struct OverlappedEntry
    {
        public nuint CompletionKey;
        public nint Overlapped;
        public nuint Internal;
        public uint BytesTransferred;
    }

    /// <summary>
    /// Task.Run unwraps the inner task and moves the run off the caller's thread; an already
    /// cancelled token yields a cancelled task without starting it.
    /// </summary>
    public Task<StorageBenchmarkResult> RunAsync(
        string targetFolder,
        IProgress<StorageBenchmarkProgress>? progress,
        CancellationToken cancellationToken)
        => Task.Run(() => RunCoreAsync(targetFolder, progress, cancellationToken), cancellationToken);

    // Name of the test file created in the target folder and deleted when the run ends.
    private const string TestFileName = "GallaVia-storage-test.bin";

    // Prepares the test file, measures every profile in order with a settle pause between tests,
    // and deletes the file on every exit.
    private static async Task<StorageBenchmarkResult> RunCoreAsync(
        string targetFolder,
        IProgress<StorageBenchmarkProgress>? progress,
        CancellationToken cancellationToken)
    {
        EnsureTargetIsUsable(targetFolder);
        var overall = Stopwatch.StartNew();
        var plannedSeconds = EstimatedPrepareSeconds
            + Profiles.Length * RunsPerTest * MeasureDuration.TotalSeconds
            + (Profiles.Length - 1) * SettleInterval.TotalSeconds;
        var reporter = new ProgressReporter(progress, overall, plannedSeconds);
        var path = Path.Combine(targetFolder, TestFileName);
        using var writeSource = new AlignedBuffer(WriteSourceBytes, SectorAlignment);
        // Random content, so a drive that compresses or deduplicates gains nothing.
        Random.Shared.NextBytes(writeSource.GetSpan());
        var measured = new RunMeasurement[Profiles.Length];

        try
        {
            using (var handle = OpenDirectOverlappedHandle(path, CreateAlways))
            {
                await PrepareFileAsync(handle, writeSource, reporter, cancellationToken).ConfigureAwait(false);
                for (var i = 0; i < Profiles.Length && !Profiles[i].IsRandom; i++)
                {
                    if (i > 0) await SettleAsync(reporter, cancellationToken).ConfigureAwait(false);
                    measured[i] = await RunSequentialTestAsync(
                        handle, Profiles[i], writeSource, reporter, cancellationToken).ConfigureAwait(false);
                }
            }

            // The random tests open the file themselves, exclusively, so the handle above is closed.
            for (var i = 0; i < Profiles.Length; i++)
            {
                var profile = Profiles[i];
                if (!profile.IsRandom) continue;
                await SettleAsync(reporter, cancellationToken).ConfigureAwait(false);
                measured[i] = await RunOnDedicatedThread(() => profile.QueueDepth > 1
                    ? RunRandomTest(path, profile, writeSource, reporter, cancellationToken)
                    : RunRandomQ1Test(path, profile, writeSource, reporter, cancellationToken)).ConfigureAwait(false);
            }
        }
        finally
        {
            try { File.Delete(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        RunMeasurement Of(TestProfile profile) => measured[Array.IndexOf(Profiles, profile)];
        return new StorageBenchmarkResult
        {
            TargetFolder = targetFolder,
            SeqReadMBps = Of(SequentialRead).MBps,
            SeqWriteMBps = Of(SequentialWrite).MBps,
            RandomReadMBps = Of(RandomRead).MBps,
            RandomWriteMBps = Of(RandomWrite).MBps,
            RandomReadIOPS = Of(RandomRead).Iops,
            RandomWriteIOPS = Of(RandomWrite).Iops,
            SeqRead = Of(SequentialRead).ToModel(),
            SeqWrite = Of(SequentialWrite).ToModel(),
            RandomQ32Read = Of(RandomRead).ToModel(),
            RandomQ32Write = Of(RandomWrite).ToModel(),
            RandomQ1Read = Of(RandomQ1Read).ToModel(),
            RandomQ1Write = Of(RandomQ1Write).ToModel(),
            DurationSeconds = overall.Elapsed.TotalSeconds,
        };
    }

    // Fails before any write when the folder is missing, its drive isn't ready or it lacks
    // room for the test file plus a margin.
    private static void EnsureTargetIsUsable(string targetFolder)
    {
        // A null, blank or missing folder fails as TargetUnavailable before any drive query.
        if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
        {
            throw new StorageBenchmarkException(
                StorageBenchmarkFailure.TargetUnavailable,
                "The folder '" + targetFolder + "' doesn't exist.",
                null);
        }

        // Drive-query errors are swallowed, but the filter lets StorageBenchmarkException through:
        // it is an IOException too, and would otherwise silence the not-ready and low-space
        // checks.
        try
        {
            // GetFullPath resolves a relative folder against the current directory first, so
            // GetPathRoot sees an absolute path.
            var root = Path.GetPathRoot(Path.GetFullPath(targetFolder));
            // Network shares have no drive to ask.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return;
            }

            var drive = new DriveInfo(root);
            if (!drive.IsReady)
            {
                throw new StorageBenchmarkException(
                    StorageBenchmarkFailure.TargetUnavailable,
                    "Drive " + root + " isn't ready.",
                    null);
            }

            // 1,073,741,824 + 268,435,456 = 1,342,177,280 bytes, shown as 1,342 MB in the message.
            const long requiredBytes = TestFileSizeBytes + FreeSpaceMarginBytes;
            if (drive.AvailableFreeSpace < requiredBytes)
            {
                throw new StorageBenchmarkException(
                    StorageBenchmarkFailure.NotEnoughSpace,
                    $"Drive {root} has {drive.AvailableFreeSpace / BytesPerMegabyte:N0} MB free; the test needs {requiredBytes / BytesPerMegabyte:N0} MB.",
                    null);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or UnauthorizedAccessException
            || (exception is IOException && exception is not StorageBenchmarkException))
        {
            // A drive that can't be queried is left to the test itself.
        }
    }

    /// <summary>
    /// Returns null for any code not listed, so Win32Failure falls back to a plain IOException.
    /// </summary>
    private static StorageBenchmarkFailure? ClassifyWin32Error(int error) => error switch
    {
        ErrorAccessDenied or ErrorSharingViolation => StorageBenchmarkFailure.AccessDenied,
        ErrorWriteProtect => StorageBenchmarkFailure.WriteProtected,
        ErrorHandleDiskFull or ErrorDiskFull => StorageBenchmarkFailure.NotEnoughSpace,
        ErrorInvalidFunction or ErrorNotSupported or ErrorInvalidParameter => StorageBenchmarkFailure.DirectIoUnsupported,
        ErrorPathNotFound or ErrorNotReady => StorageBenchmarkFailure.TargetUnavailable,
        _ => null
    };

    private static IOException Win32Failure(string what, int error)
    {
        var message = $"{what} (Win32 error {error}).";
        // Error 112, for example, becomes a StorageBenchmarkException with NotEnoughSpace; an
        // unlisted code keeps only the message.
        return ClassifyWin32Error(error) is { } failure
            ? new StorageBenchmarkException(failure, message, null)
            : new IOException(message);
    }

    /// <summary>
    /// LongRunning asks the default scheduler for a separate thread so blocking work doesn't occupy
    /// a pool thread; CancellationToken.None means the task always starts.
    /// </summary>
    private static Task<T> RunOnDedicatedThread<T>(Func<T> work) =>
        Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    private static async Task SettleAsync(ProgressReporter reporter, CancellationToken cancellationToken)
    {
        reporter.Report(Loc.T("Ssd.Phase.Settling"), 0.0);
        // Cancellation during the pause throws out of the wait instead of finishing it.
        await Task.Delay(SettleInterval, cancellationToken).ConfigureAwait(false);
    }

    // Writes the whole test file once, sequentially, from the rotating write source.
    private static async Task PrepareFileAsync(
        SafeFileHandle handle,
        AlignedBuffer writeSource,
        ProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        var phase = Loc.T("Ssd.Phase.Preparing");
        var sourceBytes = writeSource.Memory;
        // 1 GiB / 1 MiB gives 1024 blocks to write, drawn from 64 source blocks.
        var sourceBlocks = WriteSourceBytes / PrepareBlockSize;
        var blocks = TestFileSizeBytes / PrepareBlockSize;
        var clock = Stopwatch.StartNew();

        for (long block = 0; block < blocks; block++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Block n reuses source block n mod 64: block 70 is written from the slice at 6 MiB.
            var slice = sourceBytes.Slice(
                (int)(block % sourceBlocks) * PrepareBlockSize,
                PrepareBlockSize);
            await RandomAccess.WriteAsync(
                handle, slice, block * (long)PrepareBlockSize, cancellationToken).ConfigureAwait(false);

            // Progress every 64 blocks (64 MiB), starting at block 0; the 0.001 s floor keeps the
            // first division finite.
            if (block % 64 == 0)
            {
                reporter.Report(
                    phase,
                    (block + 1) * PrepareBlockSize / BytesPerMegabyte
                    / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
            }
        }
    }

    private static async Task<RunMeasurement> RunSequentialTestAsync(
        SafeFileHandle handle,
        TestProfile profile,
        AlignedBuffer writeSource,
        ProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        // Runs are compared by MBps only; IOPS and latency come from the same winning run.
        var best = new RunMeasurement(0, 0, 0);

        for (var run = 1; run <= RunsPerTest; run++)
        {
            var phase = Loc.F(profile.PhaseKey, run, RunsPerTest);
            // Fresh counters and clock per run, so no totals carry over between runs.
            var counters = new Counters();
            var readBuffers = new AlignedBuffer[profile.QueueDepth];
            var clock = Stopwatch.StartNew();

            try
            {
                var workers = new Task[profile.QueueDepth];

                for (var queueSlot = 0; queueSlot < profile.QueueDepth; queueSlot++)
                {
                    if (!profile.IsWrite)
                    {
                        // Reads need a destination each; writes share the one source.
                        readBuffers[queueSlot] = new AlignedBuffer(profile.BlockSize, SectorAlignment);
                    }

                    // All QueueDepth workers start before any is awaited, so up to QueueDepth
                    // requests are outstanding at once; write slots get a null read buffer.
                    workers[queueSlot] = SequentialSlotAsync(handle, profile, readBuffers[queueSlot], writeSource, counters, clock, cancellationToken);
                }

                var combined = Task.WhenAll(workers);

                // Stops the clock the moment the last slot completes -- not when the progress
                // loop below next notices it. ExecuteSynchronously runs the continuation on
                // the completing thread, so the clock stops at the completion instant.
                _ = combined.ContinueWith(_ => clock.Stop(),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);

                while (!combined.IsCompleted)
                {
                    reporter.Report(phase, counters.Bytes / BytesPerMegabyte
                        / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
                    // WhenAny returns when either the workers finish or the delay elapses; a
                    // cancelled delay completes it without throwing, and the workers observe the
                    // token themselves.
                    await Task.WhenAny(combined, Task.Delay(ProgressIntervalMs, cancellationToken)).ConfigureAwait(false);
                }

                // Rethrows a worker's exception or cancellation; the loop above only waited for
                // completion.
                await combined.ConfigureAwait(false);
            }
            finally
            {
                // MemoryManager implements IDisposable explicitly, hence the cast; null slots from
                // write profiles are skipped.
                foreach (var buffer in readBuffers)
                {
                    ((IDisposable?)buffer)?.Dispose();
                }
            }

            // Requests in flight at 5 s still complete and count, so elapsed includes that tail.
            // Example: 3000 one-MiB operations over 5.1 s give 3145.728 / 5.1 = 616.8 MB/s and
            // 588.2 IOPS.
            var elapsed = clock.Elapsed.TotalSeconds;
            var current = new RunMeasurement(
                counters.Bytes / BytesPerMegabyte / Math.Max(elapsed, 0.001),
                counters.Operations / Math.Max(elapsed, 0.001),
                TicksToMilliseconds(counters.LatencyTicks, counters.Operations));

            if (current.MBps > best.MBps)
            {
                best = current;
            }

            reporter.Report(phase, current.MBps);
        }

        return best;
    }

    // One worker of RunSequentialTestAsync's queue, bounded by MeasureDuration.
    private static async Task SequentialSlotAsync(
        SafeFileHandle handle,
        TestProfile profile,
        AlignedBuffer readBuffer,
        AlignedBuffer writeSource,
        Counters counters,
        Stopwatch clock,
        CancellationToken cancellationToken)
    {
        // For 1 MiB blocks: 1024 units in the file and 64 slices in the write source.
        var units = TestFileSizeBytes / profile.BlockSize;
        var sourceSlices = WriteSourceBytes / profile.BlockSize;
        var sourceBytes = writeSource.Memory;
        var destBytes = readBuffer?.Memory ?? Memory<byte>.Empty;
        var end = MeasureDuration;

        // Checked before issuing, so a request started just before MeasureDuration still finishes
        // and is counted.
        while (clock.Elapsed < end)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The shared cursor hands consecutive units to whichever slot asks next, so the slots
            // together walk the file in order; unit index 1024 wraps back to offset 0.
            var offset = (Interlocked.Increment(ref counters.NextSequentialUnit) % units)
                * profile.BlockSize;
            var issued = Stopwatch.GetTimestamp();

            if (profile.IsWrite)
            {
                // Slices rotate through the write source the same way, shared across slots.
                var slice = Interlocked.Increment(ref counters.NextSourceSlice) % sourceSlices;
                await RandomAccess.WriteAsync(
                    handle, sourceBytes.Slice((int)slice * profile.BlockSize, profile.BlockSize),
                    offset, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await RandomAccess.ReadAsync(handle, destBytes, offset, cancellationToken).ConfigureAwait(false);
            }

            // Issue-to-completion time in Stopwatch ticks, summed for TicksToMilliseconds to
            // average.
            Interlocked.Add(ref counters.LatencyTicks, Stopwatch.GetTimestamp() - issued);
            Interlocked.Add(ref counters.Bytes, profile.BlockSize);
            Interlocked.Increment(ref counters.Operations);
        }
    }

    /// <summary>
    /// Example: 20,000,000 ticks at a 10 MHz frequency over 2000 operations is 1 ms; zero
    /// operations give 0 instead of dividing by zero.
    /// </summary>
    private static double TicksToMilliseconds(long ticks, long operations) => operations <= 0
        ? 0.0
        : ticks * 1000.0 / Stopwatch.Frequency / operations;

    // Raw overlapped I/O on a dedicated completion port, run at the highest thread priority.
    private static unsafe RunMeasurement RunRandomTest(
        string path,
        TestProfile profile,
        AlignedBuffer writeSource,
        ProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        using var priority = PerformanceThreadScope.Enter(true, ThreadPriority.Highest);
        // OpenExisting requires the test file to exist already, and share mode 0 means no other
        // handle may be open on it.
        using var handle = OpenDirectOverlappedHandle(path, OpenExisting);

        // Concurrency 1; the file is bound inside the try below, so the port is closed even when
        // binding fails.
        var port = CreateIoCompletionPort((IntPtr)InvalidHandleValue, IntPtr.Zero, UIntPtr.Zero, 1);
        if (port == IntPtr.Zero)
        {
            throw new IOException($"Couldn't create an I/O completion port (Win32 error {Marshal.GetLastWin32Error()}).");
        }

        // Heap memory stays valid while a request is outstanding; it is freed at run exit
        // only when every request has drained.
        var opsPtr = (NativeOverlapped*)NativeMemory.AllocZeroed(
            (nuint)(profile.QueueDepth * sizeof(NativeOverlapped)));
        // One sector-aligned BlockSize buffer per queue slot: 32 × 4 KiB = 128 KiB for the
        // depth-32 profiles.
        var dataPtr = (byte*)NativeMemory.AlignedAlloc(
            (nuint)(profile.QueueDepth * profile.BlockSize), SectorAlignment);
        // Sized to QueueDepth so one dequeue can collect every outstanding completion.
        var entriesPtr = (OverlappedEntry*)NativeMemory.AllocZeroed(
            (nuint)(profile.QueueDepth * sizeof(OverlappedEntry)));
        var issuedTicks = new long[profile.QueueDepth];
        // Starts true so a failure before any pass, such as the port binding, still frees the
        // memory; each pass overwrites it.
        var reusable = true;

        try
        {
            if (CreateIoCompletionPort(handle.DangerousGetHandle(), port, UIntPtr.Zero, 1) == IntPtr.Zero)
            {
                throw new IOException($"Couldn't bind the test file to its completion port (Win32 error {Marshal.GetLastWin32Error()}).");
            }

            var best = new RunMeasurement(0, 0, 0);
            for (var run = 1; run <= RunsPerTest; run++)
            {
                var phase = Loc.F(profile.PhaseKey, run, RunsPerTest);
                var current = RunRandomPass(
                    handle, port, profile, writeSource, opsPtr, dataPtr, entriesPtr, issuedTicks,
                    phase, reporter, cancellationToken, out reusable);
                // A pass that couldn't confirm its requests finished ends the loop and its figures
                // are dropped.
                if (!reusable)
                {
                    break;
                }

                if (current.MBps > best.MBps)
                {
                    best = current;
                }

                reporter.Report(phase, current.MBps);
            }

            // Cancellation that landed after errors ended the loop is still cancellation.
            cancellationToken.ThrowIfCancellationRequested();

            // If the first pass already ended unusable without cancellation, this is still the
            // all-zero measurement.
            return best;
        }
        finally
        {
            // Only memory the drained dispatch loop proved idle goes back: requests still
            // queued may name this OVERLAPPED and buffer.
            if (reusable)
            {
                NativeMemory.Free(entriesPtr);
                NativeMemory.AlignedFree(dataPtr);
                NativeMemory.Free(opsPtr);
            }

            CloseHandle(port);
        }
    }

    // One timed pass of a queued random profile: every free slot gets a request at a random
    // block, and each completion frees its slot for the next request until MeasureDuration ends.
    // reusable is true once no request is outstanding, so the caller may free the memory.
    private static unsafe RunMeasurement RunRandomPass(
        SafeFileHandle handle,
        nint port,
        TestProfile profile,
        AlignedBuffer writeSource,
        NativeOverlapped* opsPtr,
        byte* dataPtr,
        OverlappedEntry* entriesPtr,
        long[] issuedTicks,
        string phase,
        ProgressReporter reporter,
        CancellationToken cancellationToken,
        out bool reusable)
    {
        var units = TestFileSizeBytes / profile.BlockSize;
        var sourceSlices = WriteSourceBytes / profile.BlockSize;
        var measureTicks = (long)(MeasureDuration.TotalSeconds * Stopwatch.Frequency);
        var progressStep = Stopwatch.Frequency * ProgressIntervalMs / 1000;
        var nextProgressTicks = progressStep;
        var freeSlots = new Queue<int>(Enumerable.Range(0, profile.QueueDepth));
        long bytes = 0, operations = 0, latencyTicks = 0, nextSlice = 0;
        var inFlight = 0;
        reusable = false;
        var clock = Stopwatch.StartNew();

        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                while (freeSlots.Count > 0 && clock.ElapsedTicks < measureTicks)
                {
                    var slot = freeSlots.Dequeue();
                    var offset = Random.Shared.NextInt64(units) * profile.BlockSize;
                    var ops = opsPtr + slot;
                    *ops = new NativeOverlapped
                    {
                        OffsetLow = (int)(offset & 0xFFFFFFFFL),
                        OffsetHigh = (int)(offset >> 32)
                    };
                    issuedTicks[slot] = clock.ElapsedTicks;
                    var ok = profile.IsWrite
                        ? WriteFile(handle, writeSource.Pointer + (nextSlice++ % sourceSlices) * profile.BlockSize,
                            (uint)profile.BlockSize, 0, ops)
                        : ReadFile(handle, dataPtr + slot * profile.BlockSize, (uint)profile.BlockSize, 0, ops);
                    // An immediate success still posts a completion to the port.
                    if (!ok && Marshal.GetLastWin32Error() is var error && error != ErrorIoPending)
                    {
                        throw Win32Failure(
                            $"The test file couldn't be {(profile.IsWrite ? "written" : "read")}", error);
                    }

                    inFlight++;
                }

                if (inFlight == 0)
                {
                    break;
                }

                if (!GetQueuedCompletionStatusEx(port, entriesPtr, (uint)profile.QueueDepth, out var removed, 1000, false))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error == WaitTimeout) continue;
                    throw Win32Failure("Waiting for the test file's requests failed", error);
                }

                var t = clock.ElapsedTicks;
                for (var i = 0; i < removed; i++)
                {
                    inFlight--;
                    var entry = entriesPtr[i];
                    var slot = (int)((NativeOverlapped*)entry.Overlapped - opsPtr);
                    // Internal holds the request's NTSTATUS; zero is success.
                    if (entry.Internal != 0)
                    {
                        throw new IOException($"A test file request failed (status 0x{entry.Internal:X}).");
                    }

                    // Only requests that completed inside the measured window count.
                    if (t <= measureTicks)
                    {
                        bytes += entry.BytesTransferred;
                        operations++;
                        latencyTicks += t - issuedTicks[slot];
                    }

                    freeSlots.Enqueue(slot);
                }

                if (t >= nextProgressTicks)
                {
                    nextProgressTicks = t + progressStep;
                    reporter.Report(phase, bytes / BytesPerMegabyte
                        / Math.Max((double)Math.Min(t, measureTicks) / Stopwatch.Frequency, 0.001));
                }
            }
        }
        finally
        {
            reusable = DrainRemaining(handle, port, entriesPtr, profile.QueueDepth, ref inFlight);
        }

        var elapsed = MeasureDuration.TotalSeconds;
        return new RunMeasurement(
            bytes / BytesPerMegabyte / elapsed,
            operations / elapsed,
            TicksToMilliseconds(latencyTicks, operations));
    }

    // CancelIoEx + short waits until nothing is outstanding anymore: true when everything
    // completed, false past the deadline.
    private static unsafe bool DrainRemaining(
        SafeFileHandle handle,
        IntPtr port,
        OverlappedEntry* entries,
        int depth,
        ref int inFlight)
    {
        if (inFlight == 0)
        {
            return true;
        }

        // Each cancelled request still posts a completion, which the loop below counts down.
        CancelIoEx(handle, IntPtr.Zero);
        var clock = Stopwatch.StartNew();
        // At most 10 s in total, in 100 ms dequeues. Example: with 32 in flight, one call removing
        // 20 leaves 12; the remainder reaches the caller through the ref.
        while (inFlight > 0 && clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            if (GetQueuedCompletionStatusEx(port, entries, (uint)depth, out var removed, 100, false))
            {
                inFlight -= (int)removed;
            }
        }

        return inFlight == 0;
    }

    // Queue-depth-1 random runs: synchronous ReadFile/WriteFile at a random offset, one
    // request at a time.
    private static unsafe RunMeasurement RunRandomQ1Test(
        string path,
        TestProfile profile,
        AlignedBuffer writeSource,
        ProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        using var priority = PerformanceThreadScope.Enter(true, ThreadPriority.Highest);
        // No FileFlagOverlapped, so ReadFile and WriteFile block until done and the OVERLAPPED
        // below only supplies the offset.
        using var handle = OpenHandle(path, OpenExisting, FileFlagNoBuffering);

        var data = (byte*)NativeMemory.AlignedAlloc((nuint)profile.BlockSize, SectorAlignment);

        try
        {
            // For 4 KiB: 262,144 possible offsets in the file and 16,384 write-source slices.
            var units = TestFileSizeBytes / profile.BlockSize;
            var sourceSlices = WriteSourceBytes / profile.BlockSize;
            var sourcePtr = writeSource.Pointer;
            // Declared outside the run loop, so write slices keep rotating across runs instead of
            // restarting at 0.
            var nextSlice = 0L;
            // 5 s in Stopwatch ticks; progressStep is 200 ms in the same units.
            var measureTicks = (long)(MeasureDuration.TotalSeconds * Stopwatch.Frequency);
            var progressStep = Stopwatch.Frequency * ProgressIntervalMs / 1000;
            RunMeasurement best = new();

            for (var run = 1; run <= RunsPerTest; run++)
            {
                var phase = Loc.F(profile.PhaseKey, run, RunsPerTest);
                long bytes = 0, operations = 0, latencyTicks = 0;
                var nextProgressTicks = progressStep;
                var clock = Stopwatch.StartNew();
                var t = 0L;

                while (t < measureTicks)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A uniform block index in [0, units), scaled to a block-aligned byte offset.
                    var offset = Random.Shared.NextInt64(units) * profile.BlockSize;
                    // The largest offset here, 1,073,737,728, fits in OffsetLow, so OffsetHigh is
                    // 0 for this file size.
                    var ops = new NativeOverlapped
                    {
                        OffsetLow = (int)(offset & 0xFFFFFFFFL),
                        OffsetHigh = (int)(offset >> 32)
                    };
                    var issued = clock.ElapsedTicks;
                    uint transferred = 0;

                    var ok = profile.IsWrite
                        ? WriteFile(handle, sourcePtr + (int)((nextSlice++ % sourceSlices) * profile.BlockSize),
                            (uint)profile.BlockSize, (nint)(&transferred), &ops)
                        : ReadFile(handle, data, (uint)profile.BlockSize, (nint)(&transferred), &ops);
                    // Any failure ends the whole test; the error is read right after the call.
                    if (!ok)
                    {
                        throw Win32Failure(
                            $"The test file couldn't be {(profile.IsWrite ? "written" : "read")}",
                            Marshal.GetLastWin32Error());
                    }

                    // An operation counts only if it completed inside the measured window.
                    t = clock.ElapsedTicks;
                    if (t <= measureTicks)
                    {
                        bytes += transferred;
                        operations++;
                        latencyTicks += t - issued;
                    }

                    // Divides by the time clamped to the window, so a late completion doesn't
                    // dilute the reported rate.
                    if (t >= nextProgressTicks)
                    {
                        nextProgressTicks = t + progressStep;
                        reporter.Report(
                            phase,
                            bytes / BytesPerMegabyte
                            / Math.Max((double)Math.Min(t, measureTicks) / Stopwatch.Frequency, 0.001));
                    }
                }

                // A fixed 5 s divisor matches counting only in-window operations. Example: 40,000
                // operations of 4 KiB give 163.84 MB / 5 = 32.77 MB/s and 8000 IOPS.
                var elapsed = MeasureDuration.TotalSeconds;
                var current = new RunMeasurement(
                    bytes / BytesPerMegabyte / elapsed,
                    operations / elapsed,
                    TicksToMilliseconds(latencyTicks, operations));

                if (current.MBps > best.MBps)
                {
                    best = current;
                }

                reporter.Report(phase, current.MBps);
            }

            return best;
        }
        finally
        {
            // Freed on every exit, including a thrown failure or cancellation.
            NativeMemory.AlignedFree(data);
        }
    }

    // Unbuffered, overlapped file object for the queued random tests.
    private static SafeFileHandle OpenDirectOverlappedHandle(string path, uint creationDisposition) =>
        OpenHandle(path, creationDisposition, FileFlagNoBuffering | FileFlagOverlapped);

    // CreateFile with the benchmark's fixed access and share modes (read/write, not shared);
    // only the open flags vary per callsite.
    private static SafeFileHandle OpenHandle(string path, uint creationDisposition, uint flags)
    {
        // Share mode 0 opens exclusively, so a concurrent open fails with a sharing violation,
        // which ClassifyWin32Error reports as AccessDenied.
        var handle = CreateFileW(
            path,
            GenericRead | GenericWrite,
            0,
            IntPtr.Zero,
            creationDisposition,
            FileAttributeNormal | flags,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            // Read before Dispose so no later call can replace the error.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw Win32Failure("Couldn't open '" + path + "' for direct I/O", error);
        }

        return handle;
    }

}

public interface IStorageBenchmarkEngine
{
    Task<StorageBenchmarkResult> RunAsync(
        string targetFolder,
        IProgress<StorageBenchmarkProgress>? progress,
        CancellationToken cancellationToken);
}

/// <summary>A storage run that failed for a known reason, carried as the failure category.</summary>
public sealed class StorageBenchmarkException : IOException
{
    public StorageBenchmarkException(StorageBenchmarkFailure reason, string message, Exception? inner)
        : base(message, inner)
    {
        Reason = reason;
    }

    public StorageBenchmarkFailure Reason { get; }
}
