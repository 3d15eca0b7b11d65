// Reads panel details straight from the operating system: the EDID block
// Windows keeps for each monitor in the registry, the native resolution and
// the refresh rates the panel supports, the mode Windows currently has
// selected, and whether HDR/Advanced Color is switched on.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GallaVia.Helpers;
using GallaVia.Models;
using Microsoft.Win32;

namespace GallaVia.Services;

public static class DisplayInfoService
{
    private const uint DisplayConfigDeviceInfoGetSourceName = 1;
    /// <summary>
    /// ReadHdrState tries the newer of these two request kinds first and falls back to the older
    /// one.
    /// </summary>
    private const uint DisplayConfigDeviceInfoGetAdvancedColorInfo = 9;
    private const uint DisplayConfigDeviceInfoGetAdvancedColorInfo2 = 15;
    /// <summary>
    /// Passed as the mode number to EnumDisplaySettings, -1 asks for the mode currently in use
    /// instead of an entry in the supported-mode list.
    /// </summary>
    private const int EnumCurrentSettings = -1;
    /// <summary>
    /// Upper bound on the mode walk in ReadModes, so it stops even if a driver never reports the
    /// end of its list.
    /// </summary>
    private const int MaxModesToEnumerate = 2000;

    // Enumerates active display targets through a native API, then opens display
    // driver registry keys — any of these can fail on an unusual GPU stack or a
    // locked-down machine, and none of it can justify failing the whole device read.
    public static List<DisplayPanelInfo> ReadDisplays()
    {
        var result = new List<DisplayPanelInfo>();

        // A failure at either native step yields an empty list instead of an exception.
        if (NativeMethods.GetDisplayConfigBufferSizes(NativeMethods.QdcOnlyActivePaths,
                out uint pathCount, out uint modeCount) != 0)
            return result;

        var paths = new NativeMethods.DisplayConfigPathInfo[pathCount];
        var modes = new NativeMethods.DisplayConfigModeInfo[modeCount];
        if (NativeMethods.QueryDisplayConfig(NativeMethods.QdcOnlyActivePaths,
                ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0)
            return result;

        // Shared across all paths so that ReadOne can drop a panel already reported under another
        // target id.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // QueryDisplayConfig updates pathCount to the entries it actually filled, so only those
        // are read.
        foreach (NativeMethods.DisplayConfigPathInfo path in paths.Take((int)pathCount))
        {
            // A failure on one display skips only that display; the remaining paths are still
            // read.
            try
            {
                DisplayPanelInfo? display = ReadOne(path, seen);
                if (display != null)
                    result.Add(display);
            }
            catch (Exception ex) when (ex is ExternalException or ArgumentException or System.Security.SecurityException
                                          or UnauthorizedAccessException or System.IO.IOException)
            {
            }
        }

        // The laptop's own panel first — it is the one buyers care about most.
        return result.OrderByDescending(d => d.IsInternal).ToList();
    }

    // ------------------------------------------------------------------
    // Display EDID
    // ------------------------------------------------------------------

    private static DisplayPanelInfo? ReadOne(NativeMethods.DisplayConfigPathInfo path, HashSet<string> seen)
    {
        // This request supplies the monitor device path, friendly name and output technology for
        // this path's target.
        var name = new NativeMethods.DisplayConfigTargetDeviceName
        {
            Header = Header<NativeMethods.DisplayConfigTargetDeviceName>(
                NativeMethods.DisplayConfigDeviceInfoGetTargetName,
                path.TargetInfo.AdapterId, path.TargetInfo.Id)
        };
        if (NativeMethods.DisplayConfigGetDeviceInfo(ref name) != 0)
            return null;

        // Clones and docks expose the same panel under several target ids.
        string key = string.IsNullOrEmpty(name.MonitorDevicePath)
            ? $"{path.TargetInfo.AdapterId.LowPart}:{path.TargetInfo.Id}"
            : name.MonitorDevicePath;
        // Add returns false for a key already present, so a duplicate target returns null and is
        // not listed; without a device path the key looks like "1234:5" from the adapter's low id
        // part and the target id.
        if (!seen.Add(key))
            return null;

        var display = new DisplayPanelInfo
        {
            WindowsName = string.IsNullOrWhiteSpace(name.MonitorFriendlyDeviceName)
                   ? null
                   : name.MonitorFriendlyDeviceName.Trim()
        };
        (display.Connection, display.IsInternal) = DescribeConnection(name.OutputTechnology);

        // ReadEdid gives null when the device path cannot be mapped to a registry key or the key
        // holds no binary EDID value, and that result goes to EdidParser.TryParse as is.
        byte[]? edid = ReadEdid(name.MonitorDevicePath);
        EdidParser.TryParse(edid, display);

        var source = new NativeMethods.DisplayConfigSourceDeviceName
        {
            Header = Header<NativeMethods.DisplayConfigSourceDeviceName>(
                DisplayConfigDeviceInfoGetSourceName,
                path.SourceInfo.AdapterId, path.SourceInfo.Id)
        };
        // The source's GDI device name is what EnumDisplaySettings needs; without it the
        // resolution and refresh fields stay unset.
        if (NativeMethods.DisplayConfigGetDeviceInfo(ref source) == 0
            && !string.IsNullOrEmpty(source.ViewGdiDeviceName))
            ReadModes(source.ViewGdiDeviceName, display);

        // HDR state is queried by target, whether or not the modes could be read.
        ReadHdrState(path.TargetInfo.AdapterId, path.TargetInfo.Id, display);
        return display;
    }

    /// <summary>
    /// Size is the marshalled size of the whole request struct T, not of the header alone, which is
    /// what DisplayConfigGetDeviceInfo expects in this field.
    /// </summary>
    private static NativeMethods.DisplayConfigDeviceInfoHeader Header<T>(uint type, NativeMethods.Luid adapter, uint id) =>
        new NativeMethods.DisplayConfigDeviceInfoHeader
        {
            Type = type,
            Size = (uint)Marshal.SizeOf<T>(),
            AdapterId = adapter,
            Id = id
        };

    /// <summary>
    /// Maps an output technology code to a label and whether the connection is built in: for
    /// example 5 gives ("HDMI", false), 11 and 0x80000000 both give ("eDP", true), and any
    /// unlisted code gives (null, false), as does 17, the indirect virtual kind.
    /// </summary>
    internal static (string? Connection, bool IsInternal) DescribeConnection(uint technology) => technology switch
    {
        0 => ("VGA", false),
        4 => ("DVI", false),
        5 => ("HDMI", false),
        6 => ("LVDS", true),
        10 => ("DisplayPort", false),
        11 => ("eDP", true),
        13 => ("UDI", true),
        15 => ("Miracast", false),
        17 => (null, false),
        0x80000000 => ("eDP", true),
        _ => (null, false)
    };

    /// <summary>
    /// Uses the second and third '#'-separated fields of a path whose first field ends in DISPLAY;
    /// for example "\\?\DISPLAY#ABC1234#5&amp;1a&amp;0&amp;UID1#{guid}" yields
    /// SYSTEM\CurrentControlSet\Enum\DISPLAY\ABC1234\5&amp;1a&amp;0&amp;UID1\Device Parameters.
    /// </summary>
    public static string? RegistryKeyForDevicePath(string? devicePath)
    {
        if (string.IsNullOrEmpty(devicePath))
            return null;
        string[] parts = devicePath.Split('#');
        if (parts.Length < 3 || !parts[0].EndsWith("DISPLAY", StringComparison.OrdinalIgnoreCase))
            return null;
        // Rejecting backslashes and empty fields keeps each field to exactly one key level below
        // DISPLAY.
        if (parts[1].Contains('\\') || parts[2].Contains('\\') || parts[1].Length == 0 || parts[2].Length == 0)
            return null;
        return $"SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\{parts[1]}\\{parts[2]}\\Device Parameters";
    }

    private static byte[]? ReadEdid(string? devicePath)
    {
        string? key = RegistryKeyForDevicePath(devicePath);
        if (key == null)
            return null;
        using RegistryKey? device = Registry.LocalMachine.OpenSubKey(key, writable: false);
        // A missing key, or an EDID value that is not a byte array, gives null.
        return device?.GetValue("EDID") as byte[];
    }

    // ------------------------------------------------------------------
    // Native resolution, current resolution, and refresh rate
    // ------------------------------------------------------------------

    private static void ReadModes(string gdiDeviceName, DisplayPanelInfo display)
    {
        // Size is set before each call because EnumDisplaySettings reads it to learn the structure
        // size; a fresh struct per mode also clears the previous mode's fields.
        var mode = new NativeMethods.DevMode { Size = (ushort)Marshal.SizeOf<NativeMethods.DevMode>() };
        if (NativeMethods.EnumDisplaySettings(gdiDeviceName, EnumCurrentSettings, ref mode))
        {
            display.CurrentWidth = (int)mode.PelsWidth;
            display.CurrentHeight = (int)mode.PelsHeight;
            display.CurrentRefreshHz = (int)mode.DisplayFrequency;
        }

        var modes = new List<(int Width, int Height, int Hz)>();
        // Mode numbers start at 0, and the walk ends at the first index the call rejects.
        for (int i = 0; i < MaxModesToEnumerate; i++)
        {
            mode = new NativeMethods.DevMode { Size = (ushort)Marshal.SizeOf<NativeMethods.DevMode>() };
            if (!NativeMethods.EnumDisplaySettings(gdiDeviceName, i, ref mode))
                break;
            modes.Add(((int)mode.PelsWidth, (int)mode.PelsHeight, (int)mode.DisplayFrequency));
        }
        // When no modes are listed, only the current-mode fields are filled.
        if (modes.Count == 0)
            return;

        // The largest mode the panel offers is its native resolution.
        var native = modes.OrderByDescending(m => (long)m.Width * m.Height).First();
        // Area is compared as long to avoid overflow, and on equal areas the first listed mode
        // wins. For example, 1920x1080 at 60 and 144 Hz plus 1280x720 at 60 Hz give a native
        // 1920x1080 and a MaxRefreshHz of 144.
        display.NativeWidth = native.Width;
        display.NativeHeight = native.Height;
        // The native mode itself belongs to this filtered set, so Max always has at least one
        // rate.
        display.MaxRefreshHz = modes
            .Where(m => m.Width == native.Width && m.Height == native.Height)
            .Max(m => m.Hz);
    }

    // ------------------------------------------------------------------
    // HDR / Advanced Color
    // ------------------------------------------------------------------

    private static void ReadHdrState(NativeMethods.Luid adapter, uint targetId, DisplayPanelInfo display)
    {
        // The newer request is tried first, and the code reads bit 0x20 of Value from its answer.
        var info = new NativeMethods.DisplayConfigAdvancedColorInfo
        {
            Header = Header<NativeMethods.DisplayConfigAdvancedColorInfo>(
                DisplayConfigDeviceInfoGetAdvancedColorInfo2, adapter, targetId)
        };
        if (NativeMethods.DisplayConfigGetDeviceInfo(ref info) == 0)
        {
            display.HdrEnabledInWindows = (info.Value & 0x20u) != 0;
            return;
        }

        // Older Windows builds only know the original, shorter request.
        info.Header = Header<NativeMethods.DisplayConfigAdvancedColorInfo>(
            DisplayConfigDeviceInfoGetAdvancedColorInfo, adapter, targetId);
        // The size field is 4 bytes less than the struct sent with the newer request; if this call
        // fails too, HdrEnabledInWindows is left as it was.
        info.Header.Size -= 4;
        if (NativeMethods.DisplayConfigGetDeviceInfo(ref info) == 0)
            display.HdrEnabledInWindows = (info.Value & 0x2u) != 0;
    }
}
