/*
 * Standalone helpers for a diagnostics run. BackgroundCpuMeter takes system-wide and own-process
 * processor times at Start and compares them with fresh readings in StopPercent.
 * DisplaySleepBlocker holds the display and machine awake from construction until Dispose.
 * GpuAdapterLocator finds the first hardware DXGI adapter and caches a summary of it.
 * MonitorEnumerator lists monitors and maps a window to an index in that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Vortice.DXGI;
using System.Windows;
using System.Windows.Interop;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace GallaVia.Helpers;


/// <summary>
/// Estimates processor load from everything except this process. For example, over 2 s on 4 logical
/// processors with 2 s of system busy time and 0.6 s of our own time, the result is (2 − 0.6) / 8 ×
/// 100 = 17.5%.
/// </summary>
public sealed class BackgroundCpuMeter
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly long _systemBusyStart;
    private readonly TimeSpan _ownStart;
    /// <summary>
    /// False when the first system read failed, so StopPercent returns null instead of using a zero
    /// baseline.
    /// </summary>
    private readonly bool _valid;

    private BackgroundCpuMeter()
    {
        _valid = TryReadSystemBusy(out _systemBusyStart);
        _ownStart = OwnCpuTime();
    }

    public static BackgroundCpuMeter Start() => new();

    
    /// <summary>
    /// The stopwatch keeps running, so each call measures from Start. It returns null if a system
    /// read fails or no time has elapsed. The result is clamped to 0–100 and rounded to one
    /// decimal.
    /// </summary>
    public double? StopPercent()
    {
        if (!_valid || !TryReadSystemBusy(out var systemBusyEnd))
            return null;
        // System times add up across all processors, so the window is wall time multiplied by the
        // processor count. All three values are in 100 ns ticks.
        double window = _clock.Elapsed.Ticks * Environment.ProcessorCount;
        if (window <= 0)
            return null;
        double systemBusy = systemBusyEnd - _systemBusyStart;
        double own = (OwnCpuTime() - _ownStart).Ticks;
        return Math.Round(Math.Clamp((systemBusy - own) / window * 100.0, 0.0, 100.0), 1);
    }

    private static TimeSpan OwnCpuTime()
    {
        using var me = Process.GetCurrentProcess();
        return me.TotalProcessorTime;
    }

    private static bool TryReadSystemBusy(out long busy)
    {
        busy = 0;
        try
        {
            if (!GetSystemTimes(out long idle, out long kernel, out long user))
                return false;

            // The kernel figure includes idle time, so idle is subtracted to leave only busy
            // kernel work.
            busy = kernel - idle + user;
            return true;
        }
        catch
        {
            return false;
        }
    }
}


/// <summary>
/// Setting Continuous together with the required flags keeps the display and system on until the
/// state is changed again.
/// </summary>
public sealed class DisplaySleepBlocker : IDisposable
{
    private bool _disposed;

    public DisplaySleepBlocker()
    {
        NativeMethods.SetThreadExecutionState(
            NativeMethods.ExecutionState.Continuous |
            NativeMethods.ExecutionState.DisplayRequired |
            NativeMethods.ExecutionState.SystemRequired);
    }

    public void Dispose()
    {
        // A repeated Dispose returns here without touching the execution state again.
        if (_disposed) return;
        _disposed = true;

        // Continuous alone clears the display and system requirements set in the constructor.
        NativeMethods.SetThreadExecutionState(NativeMethods.ExecutionState.Continuous);
    }
}


public sealed record GpuAdapterInfo( string Name, ulong DedicatedVideoMemoryBytes, uint VendorId, uint DeviceId, uint SubsystemId)
{
    /// <summary>
    /// Converts bytes to GiB. For example, 1,610,612,736 bytes / 1024³ = 1.5.
    /// </summary>
    public double DedicatedVideoMemoryGB => Math.Round(DedicatedVideoMemoryBytes / 1024.0 / 1024.0 / 1024.0, 1);
}


public static class GpuAdapterLocator
{
    
    /// <summary>
    /// Returns a factory and adapter that the caller owns and must dispose. DXGI 1.6 enumeration is
    /// tried first, in high-performance order. If it finds no hardware adapter or throws, legacy
    /// enumeration is used and its first hardware adapter wins. Returns null when neither finds
    /// one.
    /// </summary>
    public static (IDXGIFactory1 factory, IDXGIAdapter1 adapter)? OpenHighPerformanceAdapter()
    {
        try
        {
            var factory6 = DXGI.CreateDXGIFactory2<IDXGIFactory6>(debug: false);
            // Enumeration ends on the first failing index, which is past the last adapter.
            for (uint index = 0; ; index++)
            {
                var result = factory6.EnumAdapterByGpuPreference<IDXGIAdapter1>(
                    index, GpuPreference.HighPerformance, out var adapter);
                if (result.Failure || adapter is null)
                    break; 
                // Software rasterizer adapters are released and skipped so only real hardware is
                // returned.
                if ((adapter.Description1.Flags & AdapterFlags.Software) != 0)
                {
                    adapter.Dispose(); 
                    continue;
                }
                return (factory6, adapter);
            }
            factory6.Dispose();
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[WELDAVAN] DXGI 1.6 adapter enum failed: " + ex); }

        // This fallback runs when the DXGI 1.6 factory can't be created or yields no hardware
        // adapter. Its order is not ranked by performance.
        try
        {
            var factory1 = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint index = 0; ; index++)
            {
                var result = factory1.EnumAdapters1(index, out var adapter);
                if (!result.Success || adapter is null)
                    break;

                if ((adapter.Description1.Flags & AdapterFlags.Software) == 0)
                    return (factory1, adapter);
                adapter.Dispose();
            }
            factory1.Dispose();
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[WELDAVAN] DXGI legacy adapter enum failed: " + ex); }

        return null;
    }

    
    
    /// <summary>
    /// The adapter is queried once on first access, and a null result is cached as well, so later
    /// reads never retry.
    /// </summary>
    private static readonly Lazy<GpuAdapterInfo?> CachedHighPerformance = new(QueryHighPerformanceAdapter);

    public static GpuAdapterInfo? HighPerformance => CachedHighPerformance.Value;

    private static GpuAdapterInfo? QueryHighPerformanceAdapter()
    {
        if (OpenHighPerformanceAdapter() is not { } value)
            return null;

        // Both objects are released once the description has been copied into the record.
        using var factory = value.factory;
        using var adapter = value.adapter;
        var desc = adapter.Description1;
        return new GpuAdapterInfo(
            Name: desc.Description.Trim(),
            DedicatedVideoMemoryBytes: unchecked((ulong)desc.DedicatedVideoMemory),
            VendorId: desc.VendorId,
            DeviceId: desc.DeviceId,
            SubsystemId: desc.SubsystemId);
    }
}







/// <summary>
/// Every reading is nullable so that an unavailable metric stays null rather than reading as zero.
/// </summary>
public sealed record GpuTelemetryReading
{
    
    public double? GraphicsClockMHz { get; init; }

    public double? MemoryClockMHz { get; init; }

    public double? PowerWatts { get; init; }

    
    public double? PowerLimitWatts { get; init; }

    public double? TemperatureCelsius { get; init; }

    public double? UtilizationPercent { get; init; }

    
    public int? PerformanceState { get; init; }

    
    public ulong? ClockLimitReasons { get; init; }

    
    
    public string Source { get; init; } = "";
}




/// <summary>
/// Holds a monitor's bounds as reported by the system rectangle, plus its position in the
/// enumerated list.
/// </summary>
public sealed class DisplayMonitor
{
    
    public required int Index { get; init; }

    public required int Left { get; init; }

    public required int Top { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }

    public required bool IsPrimary { get; init; }

    
    /// <summary>
    /// For example, Index 0 at 1920 × 1080 and primary gives "Display 1 — 1920 × 1080 (primary)".
    /// </summary>
    public string DisplayName =>
        $"Display {Index + 1} — {Width} × {Height}{(IsPrimary ? " (primary)" : string.Empty)}";
}

public static class MonitorEnumerator
{
    
    /// <summary>
    /// Index is taken from the list count, so a monitor whose info can't be read leaves no gap in
    /// the numbering. Returning true from the callback keeps the enumeration going.
    /// </summary>
    public static IReadOnlyList<DisplayMonitor> GetMonitors()
    {
        var monitors = new List<DisplayMonitor>();

        NativeMethods.EnumDisplayMonitors(
            IntPtr.Zero,
            IntPtr.Zero,
            (IntPtr hMonitor, IntPtr _, ref NativeMethods.Rect _, IntPtr _) =>
            {
                var info = new NativeMethods.MonitorInfo
                {
                    cbSize = Marshal.SizeOf<NativeMethods.MonitorInfo>()
                };

                // An unreadable monitor is skipped and enumeration continues.
                if (!NativeMethods.GetMonitorInfo(hMonitor, ref info))
                    return true;  

                int index = monitors.Count;
                monitors.Add(new DisplayMonitor
                {
                    Index = index,
                    Left = info.rcMonitor.Left,
                    Top = info.rcMonitor.Top,
                    Width = info.rcMonitor.Width,
                    Height = info.rcMonitor.Height,
                    IsPrimary = (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0,
                });

                return true;  
            },
            IntPtr.Zero);

        
        // When enumeration yields nothing, one primary entry is built from the WPF primary screen
        // size. Those values are device-independent units and are truncated by the cast.
        if (monitors.Count == 0)
        {
            monitors.Add(new DisplayMonitor
            {
                Index = 0,
                Left = 0,
                Top = 0,
                Width = (int)SystemParameters.PrimaryScreenWidth,
                Height = (int)SystemParameters.PrimaryScreenHeight,
                IsPrimary = true,
            });
        }

        return monitors;
    }

    
    /// <summary>
    /// Finds the monitor nearest the window and matches it to the list by top-left corner. The
    /// handle is zero before the window has one, and then the primary entry is used.
    /// </summary>
    public static int GetMonitorIndexForWindow(Window? window, IReadOnlyList<DisplayMonitor> monitors)
    {
        
        if (window is not null)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;

            if (hwnd != IntPtr.Zero)
            {
                var hMonitor = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);

                if (hMonitor != IntPtr.Zero)
                {
                    var info = new NativeMethods.MonitorInfo
                    {
                        cbSize = Marshal.SizeOf<NativeMethods.MonitorInfo>()
                    };

                    if (NativeMethods.GetMonitorInfo(hMonitor, ref info))
                    {
                        
                        for (int i = 0; i < monitors.Count; i++)
                        {
                            if (monitors[i].Left == info.rcMonitor.Left &&
                                monitors[i].Top == info.rcMonitor.Top)
                            {
                                return i;
                            }
                        }
                    }
                }
            }
        }

        
        // Falls back to the primary entry, or to 0 when no entry is primary, including an empty
        // list.
        int primaryIndex = monitors.ToList().FindIndex(m => m.IsPrimary);
        return primaryIndex >= 0 ? primaryIndex : 0;
    }
}
