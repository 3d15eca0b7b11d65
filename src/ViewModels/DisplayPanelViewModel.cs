/*
 * Turns one DisplayPanelInfo into a title, a connection badge and an ordered list of localized
 * spec lines. Title, Badge and Lines are recomputed on every read, so a language switch only needs
 * change notifications, which the constructor wires to Loc's LanguageChanged event. BuildLines is
 * static and reads only the info record. Each spec row is added only when its value is non-blank,
 * so missing data drops the row instead of showing an empty label.
 */
using System.Globalization;
using System.Collections.Generic;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.ViewModels;

/// <summary>
/// One physical display. The console shows the full panel spec sheet: make/model, resolution,
/// size &amp; PPI, refresh, VRR, colour depth, HDR, gamut coverage, and manufacture date.
/// </summary>
public sealed class DisplayPanelViewModel : ViewModelBase
{
    public DisplayPanelViewModel(DisplayPanelInfo info)
    {
        Info = info;
        // Badge and Lines contain translated text, so they are re-raised here and the binding
        // re-reads them in the new language.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Badge));
            OnPropertyChanged(nameof(Lines));
        };
    }

    public DisplayPanelInfo Info { get; }

    public string Title
    {
        get
        {
            // Falls back from the maker name to the maker code, and from the model to the Windows
            // name. An empty make makes StartsWith true, so the model is used alone.
            var make = Info.MakerName ?? Info.MakerCode ?? string.Empty;
            var model = Info.Model ?? Info.WindowsName ?? string.Empty;
            // The model name often already carries the make ("Dell" … "DELL U2723QE").
            var full = (model.StartsWith(make, StringComparison.OrdinalIgnoreCase)
                ? model
                : $"{make} {model}").Trim();
            // When make and model are both empty, full trims to "" and the em dash placeholder is
            // shown.
            return full.Length > 0 ? full : "—";
        }
    }

    /// <summary>"Internal display" or "External monitor" with the connection interface, e.g. "HDMI · External monitor".</summary>
    public string Badge
    {
        get
        {
            var kind = Loc.T(Info.IsInternal ? "Display.Internal" : "Display.External");
            // The property pattern matches only a non-null Connection; without one the badge is
            // just the localized kind.
            return Info.Connection is { } conn ? $"{conn} · {kind}" : kind;
        }
    }

    /// <summary>All labelled spec lines, in display order.</summary>
    public IReadOnlyList<DisplaySpecLine> Lines => BuildLines(Info);

    /// <summary>Builds the labelled spec lines from the panel data. Internal so tests can verify the
    /// exact lines, values and labels for a known panel.</summary>
    internal static List<DisplaySpecLine> BuildLines(DisplayPanelInfo d)
    {
        // Numbers/ratios/labels mix LTR and RTL text, so wrap each value in an LTR isolate —
        // otherwise runs like "11296 × 20160 · HDR10" shuffle into visual garbage in RTL.
        static string Ltr(string text) => "\u200E" + text + "\u200E";

        // Add skips null or whitespace values, so each section below can pass null to leave its
        // row out. The label is translated at build time.
        var lines = new List<DisplaySpecLine>();
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) lines.Add(new DisplaySpecLine(Loc.T(key), value!));
        }

        // A null maker code gives no id at all. A null ProductCode leaves a trailing space, which
        // Trim removes, so "ABC " becomes "ABC".
        var idLine = d.MakerCode is null ? null : $"{d.MakerCode} {d.ProductCode}".Trim();
        // Shows "Name (ABC 1234)" when both are known. Without a maker code the row is omitted
        // even if the maker name is set.
        Add("Display.Panel", d.MakerName is not null && idLine is not null ? $"{d.MakerName} ({idLine})" : idLine);

        if (d.NativeWidth > 0 && d.NativeHeight > 0)
        {
            var res = $"{d.NativeWidth} × {d.NativeHeight}";
            // True only when a current mode is known and differs from native without being a
            // width/height swap. Native 3840×2160 with current 2560×1440 gives true. Current
            // 2160×3840 gives false, and CurrentWidth 0 gives false.
            var rotated = d.CurrentWidth > 0
                          && (d.CurrentWidth != d.NativeWidth || d.CurrentHeight != d.NativeHeight)
                          && !(d.CurrentWidth == d.NativeHeight && d.CurrentHeight == d.NativeWidth);
            Add("Display.Resolution", res);
            if (rotated) Add("Display.ResolutionCurrent", $"{d.CurrentWidth} × {d.CurrentHeight}");
        }

        if (d.DiagonalInches is { } diag)
        {
            // For example, diag 27 gives "27.0″", or "≈27.0″" when approximate, followed by " ·
            // 163 PPI" when a PPI value exists.
            var size = (d.SizeIsApproximate ? "≈" : string.Empty) + Num(diag, "0.0") + "″";
            Add("Display.Size", d.PixelsPerInch is { } ppi ? $"{size} · {ppi} PPI" : size);
        }

        if (d.CurrentRefreshHz > 0)
        {
            // With current 60 and max 144 the localized "now/max" template is used, with both
            // values LTR-isolated. Otherwise the row is just "60 Hz".
            Add("Display.Refresh", d.MaxRefreshHz > d.CurrentRefreshHz
                ? Loc.F("Display.RefreshNowMax", Ltr($"{d.CurrentRefreshHz} Hz"), Ltr($"{d.MaxRefreshHz} Hz"))
                : $"{d.CurrentRefreshHz} Hz");
        }
        // The VRR row needs both bounds. A single known bound shows nothing.
        if (d.VrrMinHz is { } vrrMin && d.VrrMaxHz is { } vrrMax)
        {
            Add("Display.Vrr", $"{vrrMin}–{vrrMax} Hz");
        }

        if (d.BitsPerColor is { } bits)
        {
            Add("Display.ColorDepth", $"{bits}-bit");
        }

        // The HDR row always appears: either the joined capabilities or the localized "none" text.
        // For example, HDR10 with 600 nits and HDR on in Windows gives "HDR10 · <peak 600 nits> ·
        // <on>".
        if (d.Hdr10 || d.Hlg)
        {
            var hdr = new List<string>();
            if (d.Hdr10) hdr.Add(Ltr("HDR10"));
            if (d.Hlg) hdr.Add(Ltr("HLG"));
            if (d.HdrPeakNits is { } nits) hdr.Add(Loc.F("Display.HdrPeak", Ltr($"{nits} nits")));
            if (d.HdrEnabledInWindows is { } hdrOn)
                hdr.Add(Loc.T(hdrOn ? "Display.HdrOn" : "Display.HdrOff"));
            Add("Display.Hdr", string.Join(" · ", hdr));
        }
        else
        {
            Add("Display.Hdr", Loc.T("Display.HdrNone"));
        }

        // All three coverage figures are required. Each is rounded to a whole percent with
        // invariant formatting.
        if (d.SrgbCoveragePercent is { } srgb && d.DciP3CoveragePercent is { } p3 && d.NtscAreaPercent is { } ntsc)
        {
            Add("Display.Gamut", $"sRGB {Num(srgb, "0")}% · DCI-P3 {Num(p3, "0")}% · NTSC {Num(ntsc, "0")}%");
        }

        if (d.ManufactureYear is { } year)
        {
            // The week is optional. A year alone is formatted invariantly, so no group separator
            // is added.
            Add("Display.Made", d.ManufactureWeek is { } week
                ? Loc.F("Display.MadeWeek", year, week)
                : year.ToString(CultureInfo.InvariantCulture));
        }

        return lines;
    }

    /// <summary>Locale-independent number formatting (spec values use a dot decimal separator).</summary>
    internal static string Num(double value, string format = "0") =>
        value.ToString(format, CultureInfo.InvariantCulture);
}
