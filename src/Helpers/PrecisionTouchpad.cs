/*
 * Turns raw HID reports from a Precision Touchpad into finger positions scaled to 0–1 on each
 * axis. A caller registers a window for digitizer touchpad raw input, passes each WM_INPUT lParam
 * to HandleInput, and unregisters before the window closes. HandleInput describes each reporting
 * device once from its preparsed HID data and caches that description by handle. It then parses
 * every report in the message against it. Contacts are kept by contact id with the tick of their
 * last report, so lifted fingers are removed at once and silent ones expire after 200 ms.
 */
namespace GallaVia.Helpers;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Reads the touchpad's own Precision Touchpad HID reports.
/// A touchpad is the only device in the lid with a real multi-touch digitizer, so
/// precision mode doesn't come out of Windows — it has to come off the hardware.
/// </summary>
public sealed class PrecisionTouchpad : IDisposable
{
    /// <summary>
    /// Cache of device descriptions by raw input handle. A null entry marks a handle already found
    /// not to be a usable touchpad. Each non-null entry owns an unmanaged preparsed block that
    /// Dispose frees.
    /// </summary>
    private readonly Dictionary<nint, Device> _devices = new();
    /// <summary>
    /// Live contacts keyed by contact id, each with the Stopwatch timestamp of the report that last
    /// saw it down.
    /// </summary>
    private readonly Dictionary<int, (TouchpadContact Contact, long Tick)> _contacts = new();

    /// <summary>
    /// Stays null until HandleInput first describes a touchpad, then takes the ratio of the most
    /// recently described one.
    /// </summary>
    public double? AspectRatio { get; private set; }

    public static bool IsPresent() => FindTouchpads().Count > 0;

    /// Surface proportions straight off the hardware, before the pointer has moved —
    /// so the resting fingers can be drawn where they are rather than squashed.
    public static double? PresentAspectRatio()
    {
        // Only the first touchpad that describes successfully decides the result; its preparsed
        // block is freed at once because no report will be parsed with it.
        foreach (var handle in FindTouchpads())
        {
            var device = Describe(handle);
            if (device is null) continue;
            Marshal.FreeHGlobal(device.Preparsed);
            return device.AspectRatio;
        }
        return null;
    }

    public void Dispose()
    {
        // Misses are cached as null, so they are skipped here rather than freed.
        foreach (var device in _devices.Values)
            if (device is not null) Marshal.FreeHGlobal(device.Preparsed);
        _devices.Clear();
        _contacts.Clear();
    }

    public static bool Register(nint hwnd) => RegisterFor(hwnd, 0);

    /// Stop asking before the window goes away.
    public static void Unregister() => RegisterFor(nint.Zero, RIDEV_REMOVE);

    private static bool RegisterFor(nint hwnd, uint flags)
    {
        // With flags 0 the window receives input only while it has focus; the removal call pairs
        // RIDEV_REMOVE with a zero target, as raw input requires.
        var device = new RawInputDevice { UsagePage = PageDigitizer, Usage = UsageTouchPad, Flags = flags, Target = hwnd };
        try
        {
            // Any exception, such as a failed native load, turns into false instead of escaping to
            // the caller.
            return RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RawInputDevice>());
        }
        catch (Exception) { return false; }
    }

    /// <summary>Handle WM_INPUT. Returns the surviving contacts, or null if not our report.</summary>
    public IReadOnlyList<TouchpadContact>? HandleInput(nint lParam)
    {
        try
        {
            // First call with no buffer only reports the needed byte count in size.
            uint size = 0;
            // The header size depends on process bitness (16 bytes in 32-bit, 24 in 64-bit), so it
            // is measured rather than hard-coded.
            uint headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
            GetRawInputData(lParam, RID_INPUT, nint.Zero, ref size, headerSize);
            if (size == 0) return null;

            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                // A short or failed copy returns something other than size, and the message is
                // dropped.
                if (GetRawInputData(lParam, RID_INPUT, buffer, ref size, headerSize) != size) return null;

                var header = Marshal.PtrToStructure<RawInputHeader>(buffer);
                // Mouse and keyboard input carry other types and are not ours.
                if (header.Type != RIM_TYPE_HID) return null;

                if (!_devices.TryGetValue(header.Device, out var device))
                {
                    // Cache both hits and misses, or a mouse would cost a GetRawInputDeviceInfo every frame.
                    device = Describe(header.Device);
                    _devices[header.Device] = device!;
                    if (device is not null) AspectRatio = device.AspectRatio;
                }
                // Returning here skips the age-out below, so stale contacts only expire while
                // touchpad reports keep arriving.
                if (device is null) return null;

                // After the header comes the HID block: a report size, a report count, then that
                // many reports back to back.
                int reportSize = Marshal.ReadInt32(buffer, (int)headerSize);
                int count = Marshal.ReadInt32(buffer, (int)headerSize + 4);
                var report = new byte[reportSize];
                for (int i = 0; i < count; i++)
                {
                    // Reports sit at headerSize + 8 + i * reportSize; with a 24-byte header and
                    // 30-byte reports, the second starts at 24 + 8 + 30 = 62.
                    Marshal.Copy(buffer + (int)headerSize + 8 + i * reportSize, report, 0, reportSize);
                    Parse(device, report);
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }

            // A finger that stops reporting never comes back with a lift-off event,
            // so contacts age out on their own instead of lingering forever.
            var now = Stopwatch.GetTimestamp();
            // ToList takes the stale ids first so the dictionary is not changed while it is being
            // enumerated.
            foreach (var id in _contacts.Where(c => Stopwatch.GetElapsedTime(c.Value.Tick, now).TotalMilliseconds > 200)
                                        .Select(c => c.Key).ToList())
                _contacts.Remove(id);

            // A new list, so the caller's copy does not change when later reports arrive.
            return _contacts.Values.Select(c => c.Contact).ToList();
        }
        catch (Exception) { return null; }
    }

    private void Parse(Device device, byte[] report)
    {
        uint length = (uint)report.Length;
        // Report type 0 is the input report. A failed read leaves contactCount at 0, which means
        // every finger slot is read.
        int contactCount = HidP_GetUsageValue(0, PageDigitizer, 0, UsageContactCount, out var c, device.Preparsed, report, length) == HIDP_STATUS_SUCCESS
            ? (int)c : 0;

        var now = Stopwatch.GetTimestamp();
        for (int i = 0; i < device.Fingers.Count; i++)
        {
            // Some pads report no Contact Count at all; then every slot gets read.
            if (contactCount > 0 && i >= contactCount) break;

            // Slots are sorted by link collection in Describe, so slot i lines up with the i-th
            // contact the count refers to.
            var finger = device.Fingers[i];
            // A slot without readable X and Y is skipped, leaving any earlier contact in place
            // until it ages out.
            if (HidP_GetUsageValue(0, PageGenericDesktop, finger.LinkCollection, UsageX, out var x, device.Preparsed, report, length) != HIDP_STATUS_SUCCESS
             || HidP_GetUsageValue(0, PageGenericDesktop, finger.LinkCollection, UsageY, out var y, device.Preparsed, report, length) != HIDP_STATUS_SUCCESS)
                continue;

            // Without a Contact ID usage the slot index stands in as the id, so the same slot maps
            // to the same contact across reports.
            int id = HidP_GetUsageValue(0, PageDigitizer, finger.LinkCollection, UsageContactId, out var cid, device.Preparsed, report, length) == HIDP_STATUS_SUCCESS
                ? (int)cid : i;

            var inContact = new ushort[16];
            uint usageCount = (uint)inContact.Length;
            // Only a Tip Switch among the active digitizer buttons counts as touching. Any failed
            // call also counts as lifted and drops the contact.
            bool tipDown = HidP_GetUsages(0, PageDigitizer, finger.LinkCollection, inContact, ref usageCount, device.Preparsed, report, length) == HIDP_STATUS_SUCCESS
                           && inContact.Take((int)usageCount).Contains(UsageTipSwitch);
            if (!tipDown) { _contacts.Remove(id); continue; }

            // Scales into the logical range and clamps to 0–1. With MinX 0, MaxX 1000 and x 250
            // the result is 0.25. Math.Max(1, …) avoids dividing by zero when min equals max.
            double nx = Math.Clamp((x - (double)finger.MinX) / Math.Max(1, finger.MaxX - finger.MinX), 0, 1);
            double ny = Math.Clamp((y - (double)finger.MinY) / Math.Max(1, finger.MaxY - finger.MinY), 0, 1);
            _contacts[id] = (new TouchpadContact(id, nx, ny), now);
        }
    }

    private static List<nint> FindTouchpads()
    {
        var result = new List<nint>();
        try
        {
            uint count = 0;
            uint entry = (uint)Marshal.SizeOf<RawInputDeviceList>();
            // The first call with no array only fills count; uint.MaxValue is the error result of
            // the second call.
            GetRawInputDeviceList(null!, ref count, entry);
            if (count == 0) return result;

            var list = new RawInputDeviceList[count];
            if (GetRawInputDeviceList(list, ref count, entry) == uint.MaxValue) return result;

            foreach (var item in list)
            {
                if (item.Type != RIM_TYPE_HID) continue;
                var info = new RidDeviceInfo { Size = (uint)Marshal.SizeOf<RidDeviceInfo>() };
                uint infoSize = info.Size;
                // Devices whose info cannot be read are skipped rather than ending the scan.
                if (GetRawInputDeviceInfo(item.Device, RIDI_DEVICEINFO, ref info, ref infoSize) == uint.MaxValue) continue;
                // Only the top-level collection's usage is checked, so any HID digitizer declaring
                // the touchpad usage qualifies.
                if (info.UsagePage == PageDigitizer && info.Usage == UsageTouchPad) result.Add(item.Device);
            }
        }
        catch (Exception) { }
        return result;
    }

    /// <summary>
    /// Returns a description that owns the allocated preparsed block, or null. Every failure path
    /// frees that block before returning null.
    /// </summary>
    private static Device? Describe(nint handle)
    {
        uint size = 0;
        // Sizing call first, then the real read into a buffer of that size.
        GetRawInputDeviceInfo(handle, RIDI_PREPARSEDDATA, nint.Zero, ref size);
        if (size == 0) return null;

        var preparsed = Marshal.AllocHGlobal((int)size);
        if (GetRawInputDeviceInfo(handle, RIDI_PREPARSEDDATA, preparsed, ref size) == uint.MaxValue)
        {
            Marshal.FreeHGlobal(preparsed);
            return null;
        }

        // Rejects devices that are not a touchpad at top level or report no input values to read
        // positions from.
        if (HidP_GetCaps(preparsed, out var caps) != HIDP_STATUS_SUCCESS || caps.UsagePage != PageDigitizer || caps.Usage != UsageTouchPad
            || caps.NumberInputValueCaps == 0)
        {
            Marshal.FreeHGlobal(preparsed);
            return null;
        }

        ushort valueCount = caps.NumberInputValueCaps;
        var valueCaps = new HidpValueCaps[valueCount];
        if (HidP_GetValueCaps(0, valueCaps, ref valueCount, preparsed) != HIDP_STATUS_SUCCESS)
        {
            Marshal.FreeHGlobal(preparsed);
            return null;
        }

        var fingers = new List<Finger>();
        double aspect = 0;
        // Each link collection that has both a Generic Desktop X and Y value becomes one finger
        // slot; collections lacking either are ignored.
        foreach (var group in valueCaps.Take(valueCount).Where(c => c.UsagePage == PageGenericDesktop).GroupBy(c => c.LinkCollection))
        {
            var gx = group.Cast<HidpValueCaps?>().FirstOrDefault(c => c!.Value.UsageOrMin == UsageX);
            var gy = group.Cast<HidpValueCaps?>().FirstOrDefault(c => c!.Value.UsageOrMin == UsageY);
            if (gx is not { } a || gy is not { } b) continue;
            fingers.Add(new Finger(group.Key, a.LogicalMin, a.LogicalMax, b.LogicalMin, b.LogicalMax));

            // The first complete collection decides the aspect, since every finger shares the same
            // surface.
            if (aspect == 0)
            {
                double physW = a.PhysicalMax - a.PhysicalMin, physH = b.PhysicalMax - b.PhysicalMin;
                double logW = a.LogicalMax - a.LogicalMin, logH = b.LogicalMax - b.LogicalMin;
                // Physical extents are preferred; if they are missing, logical extents are used,
                // and 1.6 is the last resort. For example, physical X 0–1100 and Y 0–700 give
                // about 1.57.
                aspect = physW > 0 && physH > 0 ? physW / physH : (logH > 0 ? logW / logH : 1.6);
            }
        }

        if (fingers.Count == 0)
        {
            Marshal.FreeHGlobal(preparsed);
            return null;
        }
        // The clamp to 0.8–3.0 keeps odd descriptors from producing an extreme shape.
        return new Device(handle, preparsed, fingers.OrderBy(f => f.LinkCollection).ToList(), Math.Clamp(aspect, 0.8, 3.0));
    }

    private sealed record Device(nint Handle, nint Preparsed, List<Finger> Fingers, double AspectRatio);
    private sealed record Finger(ushort LinkCollection, int MinX, int MaxX, int MinY, int MaxY);

    // --- HID parsing (hidpi.h) --------------------------------------------

    private const int HIDP_STATUS_SUCCESS = 0x00110000;

    [DllImport("hid.dll")] private static extern int HidP_GetCaps(nint preparsed, out HidpCaps caps);
    [DllImport("hid.dll")] private static extern int HidP_GetValueCaps(int reportType, [Out] HidpValueCaps[] caps, ref ushort length, nint preparsed);
    [DllImport("hid.dll")] private static extern int HidP_GetUsageValue(int reportType, ushort usagePage, ushort linkCollection, ushort usage, out uint value, nint preparsed, byte[] report, uint reportLength);
    [DllImport("hid.dll")] private static extern int HidP_GetUsages(int reportType, ushort usagePage, ushort linkCollection, [Out] ushort[] usages, ref uint usageLength, nint preparsed, byte[] report, uint reportLength);

    /// <summary>
    /// Mirrors HIDP_CAPS from hidpi.h; the 17 reserved words keep the counts after them at their
    /// native offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HidpCaps
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices,
                      NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices,
                      NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    /// <summary>
    /// Only the HIDP_VALUE_CAPS fields used here are mapped, at their native offsets; Size = 72
    /// keeps the array stride matching what hid.dll writes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct HidpValueCaps
    {
        [FieldOffset(0)] public ushort UsagePage;
        [FieldOffset(2)] public byte ReportId;
        [FieldOffset(6)] public ushort LinkCollection;
        [FieldOffset(12)] public byte IsRange;
        [FieldOffset(15)] public byte IsAbsolute;
        [FieldOffset(18)] public ushort BitSize;
        [FieldOffset(20)] public ushort ReportCount;
        [FieldOffset(40)] public int LogicalMin;
        [FieldOffset(44)] public int LogicalMax;
        [FieldOffset(48)] public int PhysicalMin;
        [FieldOffset(52)] public int PhysicalMax;
        [FieldOffset(56)] public ushort UsageOrMin;
    }

    // --- Raw input (winuser.h) --------------------------------------------

    private const ushort PageGenericDesktop = 0x01, PageDigitizer = 0x0D;
    private const ushort UsageTouchPad = 0x05, UsageX = 0x30, UsageY = 0x31, UsageTipSwitch = 0x42, UsageContactId = 0x51, UsageContactCount = 0x54;
    /// <summary>
    /// Public so the window procedure can recognise raw input messages before calling HandleInput.
    /// </summary>
    public const int WmInput = 0x00FF;
    private const uint RID_INPUT = 0x10000003, RIDEV_REMOVE = 0x00000001, RIDI_PREPARSEDDATA = 0x20000005, RIDI_DEVICEINFO = 0x2000000b, RIM_TYPE_HID = 2;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);
    [DllImport("user32.dll")] private static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);
    [DllImport("user32.dll")] private static extern uint GetRawInputDeviceList([Out] RawInputDeviceList[] list, ref uint count, uint size);
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")] private static extern uint GetRawInputDeviceInfo(nint device, uint command, nint data, ref uint size);
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")] private static extern uint GetRawInputDeviceInfo(nint device, uint command, ref RidDeviceInfo data, ref uint size);

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice { public ushort UsagePage, Usage; public uint Flags; public nint Target; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDeviceList { public nint Device; public uint Type; }
    /// <summary>
    /// Mirrors RAWINPUTHEADER; its nint fields make its size differ by bitness, hence the runtime
    /// SizeOf in HandleInput.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputHeader { public uint Type, Size; public nint Device, WParam; }
    /// <summary>
    /// Mirrors RID_DEVICE_INFO with the HID branch of its union; UsagePage and Usage sit where the
    /// HID info puts them.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct RidDeviceInfo
    {
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public uint Type;
        [FieldOffset(8)] public uint VendorId;
        [FieldOffset(12)] public uint ProductId;
        [FieldOffset(16)] public uint VersionNumber;
        [FieldOffset(20)] public ushort UsagePage;
        [FieldOffset(22)] public ushort Usage;
    }
}

/// <summary>One finger on the touchpad, with its position normalized to 0–1 on each axis.</summary>
public readonly record struct TouchpadContact(int Id, double X, double Y);
