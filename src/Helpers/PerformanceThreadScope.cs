/*
 * Raises the current thread's priority for a timed run and, when asked, keeps the thread on the
 * processor it is running on, so a single-threaded measurement is not moved between cores.
 * Dispose restores the previous priority and affinity.
 */
using System.Runtime.InteropServices;

namespace GallaVia.Helpers;

public sealed class PerformanceThreadScope : IDisposable
{
    private readonly ThreadPriority _previousPriority;
    private readonly nuint _previousMask;
    private readonly bool _pinned;

    private PerformanceThreadScope(bool pinToCurrentCore, ThreadPriority priority)
    {
        var thread = Thread.CurrentThread;
        _previousPriority = thread.Priority;
        thread.Priority = priority;
        if (!pinToCurrentCore || !OperatingSystem.IsWindows()) return;
        Thread.BeginThreadAffinity();
        var core = GetCurrentProcessorNumber();
        _previousMask = core < nuint.Size * 8 ? SetThreadAffinityMask(GetCurrentThread(), (nuint)1 << (int)core) : 0;
        _pinned = true;
    }

    public static PerformanceThreadScope Enter(bool pinToCurrentCore, ThreadPriority priority)
        => new(pinToCurrentCore, priority);

    public void Dispose()
    {
        if (_pinned)
        {
            if (_previousMask != 0) SetThreadAffinityMask(GetCurrentThread(), _previousMask);
            Thread.EndThreadAffinity();
        }
        Thread.CurrentThread.Priority = _previousPriority;
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentProcessorNumber();

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern nuint SetThreadAffinityMask(nint thread, nuint mask);
}
