/*
 * Reads the power state a benchmark runs under: AC or battery, battery saver, the active power
 * plan's name and the Windows power mode overlay. Any reading Windows does not give stays null.
 */
using System.Runtime.InteropServices;

namespace GallaVia.Helpers;

public sealed record PowerStatusSnapshot
{
    /// <summary>Null when Windows reports the AC line state as unknown.</summary>
    public bool? OnAcPower { get; init; }
    public bool BatterySaverOn { get; init; }
    public string? PowerPlanName { get; init; }
    /// <summary>"best-efficiency", "balanced" or "best-performance".</summary>
    public string? WindowsPowerMode { get; init; }
}

public static class PowerStatusReader
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr rootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, ref Guid schemeGuid, IntPtr subGroup,
        IntPtr setting, byte[]? buffer, ref uint bufferSize);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetEffectiveOverlayScheme(out Guid overlaySchemeGuid);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    public static PowerStatusSnapshot Read()
    {
        bool? onAc = null;
        var saver = false;
        try
        {
            if (GetSystemPowerStatus(out var status))
            {
                onAc = status.ACLineStatus switch { 0 => false, 1 => true, _ => null };
                saver = (status.SystemStatusFlag & 1) != 0;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }

        return new PowerStatusSnapshot
        {
            OnAcPower = onAc,
            BatterySaverOn = saver,
            PowerPlanName = ReadPlanName(),
            WindowsPowerMode = ReadPowerMode(),
        };
    }

    private static string? ReadPlanName()
    {
        try
        {
            if (PowerGetActiveScheme(IntPtr.Zero, out var schemePtr) != 0) return null;
            try
            {
                var scheme = Marshal.PtrToStructure<Guid>(schemePtr);
                uint size = 0;
                PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, null, ref size);
                if (size == 0) return null;
                var buffer = new byte[size];
                if (PowerReadFriendlyName(IntPtr.Zero, ref scheme, IntPtr.Zero, IntPtr.Zero, buffer, ref size) != 0) return null;
                return System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');
            }
            finally
            {
                LocalFree(schemePtr);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static string? ReadPowerMode()
    {
        try
        {
            if (PowerGetEffectiveOverlayScheme(out var overlay) != 0) return null;
            return overlay.ToString() switch
            {
                "961cc777-2547-4f9d-8174-7d86181b8a7a" => "best-efficiency",
                "ded574b5-45a0-4f42-8737-46345c09c238" => "best-performance",
                "00000000-0000-0000-0000-000000000000" => "balanced",
                _ => null,
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
