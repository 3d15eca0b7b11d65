/*
 * Turns a raw EDID byte array into fields on a DisplayPanelInfo, writing only what it can decode
 * and leaving other fields as they were. TryParse checks the header, then reads the base block in
 * order: maker and product codes, version, manufacture date, colour depth, centimetre size,
 * primaries, and the four 18-byte descriptors, which can refine the size and supply the model
 * name. It then walks each 128-byte extension the buffer holds. CTA-861 data blocks, whether
 * direct or nested in DisplayID, go to one reader for the HDR and variable-refresh fields. The
 * geometry helpers at the end supply gamut coverage by comparing triangles.
 */
using System.Text;

namespace GallaVia.Services;

/// <summary>
/// Decodes the EDID block Windows stores for a display, per the VESA EDID 1.3/1.4 specification:
/// panel maker and name, physical size, colour depth, gamut coverage and, from CTA-861 / DisplayID
/// extensions, HDR and variable-refresh support. Pure static parser.
/// </summary>
public static class EdidParser
{
    /// <summary>
    /// The fixed eight-byte pattern an EDID base block starts with; TryParse compares the first
    /// eight bytes against it before reading anything else.
    /// </summary>
    private static readonly byte[] Header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };

    // PnP manufacturer ids (three packed 5-bit letters) of common panel and monitor makers, so the
    // report names the maker rather than just the code.
    private static readonly Dictionary<string, string> Makers = new(StringComparer.Ordinal)
    {
        ["SDC"] = "Samsung Display", ["SEC"] = "Samsung", ["SAM"] = "Samsung", ["BOE"] = "BOE",
        ["AUO"] = "AU Optronics", ["LGD"] = "LG Display", ["GSM"] = "LG Electronics",
        ["CMN"] = "Innolux", ["INX"] = "Innolux", ["CSO"] = "CSOT", ["CSW"] = "CSOT", ["IVO"] = "InfoVision",
        ["SHP"] = "Sharp", ["NCP"] = "Nanjing CEC Panda", ["TMA"] = "Tianma", ["TMX"] = "Tianma",
        ["MNE"] = "MNE", ["HKC"] = "HKC", ["QDS"] = "Quanta Display", ["CPT"] = "Chunghwa Picture Tubes",
        ["APP"] = "Apple", ["LEN"] = "Lenovo", ["AUS"] = "ASUS", ["ACR"] = "Acer", ["DEL"] = "Dell",
        ["HWP"] = "HP", ["HPN"] = "HP", ["MSI"] = "MSI", ["GBT"] = "Gigabyte", ["BNQ"] = "BenQ",
        ["PHL"] = "Philips", ["AOC"] = "AOC", ["VSC"] = "ViewSonic", ["ENC"] = "EIZO", ["NEC"] = "NEC",
        ["IVM"] = "iiyama", ["XMI"] = "Xiaomi", ["HSD"] = "HannStar", ["SNY"] = "Sony", ["MS_"] = "Microsoft",
    };

    /// <summary>Parses one EDID block (128-byte base block plus extensions) into <paramref name="into"/>;
    /// false when the block isn't valid EDID.</summary>
    public static bool TryParse(byte[]? edid, Models.DisplayPanelInfo into)
    {
        // Nothing is written to into when this check fails, so on a false return the caller's
        // object is untouched.
        if (edid == null || edid.Length < 128 || !edid.AsSpan(0, 8).SequenceEqual(Header)) return false;

        // Bytes 8 and 9 are read big-endian as three 5-bit letters where 1 maps to 'A'; for
        // example 0x10AC gives 4, 5 and 12 at shifts 10, 5 and 0, which is "DEL".
        int pnp = (edid[8] << 8) | edid[9];
        char Letter(int shift) => (char)('@' + ((pnp >> shift) & 0x1F));
        string maker = new(new[] { Letter(10), Letter(5), Letter(0) });
        // A zero field decodes to '@' and fails this test, so a blank or corrupt id leaves
        // MakerCode and MakerName unset; a valid code missing from Makers still sets the code,
        // with a null name.
        if (maker.All(c => c is >= 'A' and <= 'Z' or '_'))
        {
            into.MakerCode = maker;
            into.MakerName = Makers.TryGetValue(maker, out var makerName) ? makerName : null;
        }
        // Unlike the maker id, the product code is little-endian: bytes 0x34 then 0x12 give
        // "1234".
        into.ProductCode = ((edid[10] | (edid[11] << 8))).ToString("X4");
        into.EdidVersion = $"{edid[18]}.{edid[19]}";

        // The year byte is an offset from 1990 and zero is treated as absent; the week is kept
        // only within 1 to 54.
        if (edid[17] > 0) into.ManufactureYear = 1990 + edid[17];
        if (edid[16] is >= 1 and <= 54) into.ManufactureWeek = edid[16];

        // Bit depth is read only when bit 7 of byte 20 marks a digital input and the version is
        // 1.4 or later; bits 4 to 6 hold an index where 1 to 6 map to 6, 8, 10, 12, 14 or 16 bits,
        // e.g. index 2 gives 4 + 4 = 8, while 0 and 7 leave BitsPerColor unset.
        if ((edid[20] & 0x80) != 0 && edid[18] == 1 && edid[19] >= 4)
        {
            int depth = (edid[20] >> 4) & 0x07;
            if (depth is >= 1 and <= 6) into.BitsPerColor = 4 + 2 * depth;
        }
        // Bytes 21 and 22 are whole centimetres; if either is zero no size is set, so the first
        // plausible timing descriptor then faces no estimate in IsPlausibleSize.
        if (edid[21] > 0 && edid[22] > 0)
        {
            into.WidthMm = edid[21] * 10;
            into.HeightMm = edid[22] * 10;
            into.SizeIsApproximate = true; // whole centimetres, so up to ±5 mm each way
        }

        ReadPrimaries(edid, into);

        string? name = null, serial = null;
        // The four 18-byte descriptors sit at offsets 54, 72, 90 and 108; non-zero first two bytes
        // mark a timing descriptor, zeros mark a display descriptor whose tag is byte 3.
        for (int off = 54; off <= 108; off += 18)
        {
            if (edid[off] != 0 || edid[off + 1] != 0)
            {
                // Detailed timing descriptor — bytes 12 to 14 hold the image size in millimetres, finer
                // than the base block's centimetre steps.
                int mm = edid[off + 12] | ((edid[off + 14] & 0xF0) << 4);
                // Each size is 12 bits, the low eight in its own byte and the high four in one
                // nibble of byte 14; e.g. 0x58 with byte 14 = 0x21 gives 0x258 = 600 mm wide.
                int mmV = edid[off + 13] | ((edid[off + 14] & 0x0F) << 8);
                // A plausibility gate anyway: a wrong figure would print as fact, while the cm step it
                // would replace is only approximate by design.
                if (mm > 0 && mmV > 0 && IsPlausibleSize(mm, mmV, into))
                {
                    // A base estimate of 600 × 340 mm accepts 597 × 336 but rejects 1600 × 900. An
                    // accepted size replaces the estimate, so any later timing descriptor is
                    // checked against this millimetre size instead.
                    into.WidthMm = mm;
                    into.HeightMm = mmV;
                    into.SizeIsApproximate = false;
                }
                continue;
            }
            byte tag = edid[off + 3];
            string? text = DescriptorText(edid, off);
            // Only the first product-name descriptor is kept, even if its text is empty; an empty
            // or blank name falls back to the alphanumeric text when Model is assigned.
            if (tag == 0xFC) name ??= text;                  // Display Product Name
            else if (tag == 0xFE)                            // Alphanumeric string (generic fallback)
            {
                // Alphanumeric text is kept only when longer than three characters and not just
                // the maker code, and again only the first such one.
                if (text != null && text.Length > 3 && !string.Equals(text, into.MakerCode, StringComparison.Ordinal)) serial ??= text;
            }
        }
        into.Model = !string.IsNullOrWhiteSpace(name) ? name : serial;
        // Extension i spans bytes i*128 to (i+1)*128, and the loop stops at the first one the
        // buffer doesn't fully hold, so a count in byte 126 larger than the data present is
        // tolerated.
        int extensionCount = edid[126];
        for (int i = 1; i <= extensionCount && (i + 1) * 128 <= edid.Length; i++)
            ReadExtension(edid.AsSpan(i * 128, 128), into);
        return true;
    }

    /// <summary>Accepts a block size only when it's consistent with what's already known about the panel:
    /// within 20 mm of the base-block estimate when there is one. No estimate means no check to fail.</summary>
    private static bool IsPlausibleSize(int widthMm, int heightMm, Models.DisplayPanelInfo into) =>
        into.WidthMm is not {} estimateW || into.HeightMm is not {} estimateH
        || (Math.Abs(widthMm - estimateW) <= 20 && Math.Abs(heightMm - estimateH) <= 20);

    /// <summary>Descriptor text is 13 bytes terminated by 0x0A and padded with 0x20.
    /// Anything outside printable ASCII is skipped.</summary>
    private static string DescriptorText(byte[] edid, int offset)
    {
        // Text starts at byte 5 of the descriptor; non-printable bytes are dropped rather than
        // replaced and Trim removes the padding, so the result can be empty but is never null.
        var sb = new StringBuilder();
        for (int i = offset + 5; i < offset + 18; i++)
        {
            byte b = edid[i];
            if (b == 0x0A) break;
            if (b >= 0x20 && b < 0x7F) sb.Append((char)b);
        }
        return sb.ToString().Trim();
    }

    // Chromaticity coordinate x/y: eight high bits in its own byte, the low two packed into byte 25 or 26
    // (VESA EDID, chromaticity coordinates) — decoded to 0..1.
    private static void ReadPrimaries(byte[] edid, Models.DisplayPanelInfo into)
    {
        // Each coordinate is a 10-bit value over 1024: the high byte shifted left two, plus two
        // bits from byte 25 or 26 at the given shift; a high byte of 164 with low bits 01 gives
        // 657/1024 ≈ 0.642.
        static double Coord(byte[] e, int high, int low, int shift) => (e[high]<<2 | (e[low]>>shift)&3)/1024.0;
        var triangle = new[]
        {
            (Coord(edid, 27, 25, 6), Coord(edid, 28, 25, 4)), // red
            (Coord(edid, 29, 25, 2), Coord(edid, 30, 25, 0)), // green
            (Coord(edid, 31, 26, 6), Coord(edid, 32, 26, 4)), // blue
        };
        double subjectArea = Area(triangle);
        // A blank EDID carries zeroed chromaticities: a zero-area "triangle" would otherwise clip to a
        // zero-area gamut and print 0% coverage — a blank, not a measurement.
        if (subjectArea < 0.01 || triangle.Any(p => p.Item1 <= 0 || p.Item2 <= 0 || p.Item1 >= 0.9 || p.Item2 >= 0.9)) return;
        // Coverage is the overlap with the reference triangle divided by the reference's own area,
        // capped at 100%; primaries matching sRGB exactly give 100.0.
        into.SrgbCoveragePercent = Math.Round(100 * Math.Min(1, IntersectionArea(triangle, Srgb) / Area(Srgb)), 1);
        into.DciP3CoveragePercent = Math.Round(100 * Math.Min(1, IntersectionArea(triangle, DciP3) / Area(DciP3)), 1);
        // This is a plain area ratio with no overlap, so it can exceed 100%: the sRGB triangle's
        // area of about 0.1121 against about 0.1582 gives 70.8%.
        into.NtscAreaPercent = Math.Round(100 * subjectArea / Area(Ntsc1953), 1);
    }

    private static void ReadExtension(ReadOnlySpan<byte> block, Models.DisplayPanelInfo into)
    {
        switch (block[0])
        {
            // A CTA-861 extension of revision 3 or later holds its data blocks from byte 4 up to
            // the offset in byte 2, so an offset of 4 means no blocks and offsets above 127 are
            // rejected.
            case 0x02 when block[1] >= 3 && block[2] > 4 && block[2] <= 127: // CTA-861
                ReadCtaDataBlocks(block.Slice(4, block[2] - 4), into);
                break;
            case 0x70: // DisplayID 2.0
                int payload = block[2];
                // DisplayID data blocks start at byte 5, each with a tag, revision and length
                // header; the end is capped at 127 so the block's last byte is never read as data,
                // and a zero tag or an overrunning block stops the walk.
                int cursor = 5, end = Math.Min(5 + payload, 127);
                while (cursor + 3 <= end)
                {
                    byte tag = block[cursor];
                    int len = block[cursor + 2];
                    if (tag == 0 || cursor + 3 + len > end) break;
                    if (tag == 0x81) ReadCtaDataBlocks(block.Slice(cursor + 3, len), into); // CTA data block
                    cursor += 3 + len;
                }
                break;
        }
    }

    private static void ReadCtaDataBlocks(ReadOnlySpan<byte> blocks, Models.DisplayPanelInfo into)
    {
        int cursor = 0;
        while (cursor < blocks.Length)
        {
            // The header byte packs a 3-bit type above a 5-bit body length, so a block is 1 to 32
            // bytes; a length overrunning the span ends parsing instead of throwing.
            int type = blocks[cursor] >> 5, length = blocks[cursor] & 0x1F;
            if (cursor + 1 + length > blocks.Length) break;
            var body = blocks.Slice(cursor + 1, length);
            // Type 3 is vendor-specific, matched on the identifier bytes 1A 00 00; the range is
            // kept only when min is non-zero and max strictly greater, and a later matching block
            // overwrites an earlier one.
            if (type == 3 && length >= 7 && body[0] == 0x1A && body[1] == 0 && body[2] == 0)
            {
                // 0x1A001A: HDMI Forum VSIF — VRR range in bytes 5 (min) and 6 (max), hertz.
                if (body[5] > 0 && body[6] > body[5])
                {
                    into.VrrMinHz = body[5];
                    into.VrrMaxHz = body[6];
                }
            }
            else if (type == 7 && length >= 3 && body[0] == 0x06)
            {
                // Static HDR metadata (CTA-861.3): EOTF support bits, then optional max/average luminance.
                byte eotf = body[1];
                // With |= support found in any block stays set and is never cleared by a later
                // one.
                into.Hdr10 |= (eotf & 0x04) != 0;
                into.Hlg |= (eotf & 0x08) != 0;
                // Luminance code values map to 50 × 2^(value/32) nits, so 96 gives 400 and 128
                // gives 800; zero means the value wasn't given.
                if (length >= 4 && body[3] > 0) into.HdrPeakNits = (int)Math.Round(50 * Math.Pow(2, body[3] / 32.0));
                if (length >= 5 && body[4] > 0) into.HdrFrameAverageNits = (int)Math.Round(50 * Math.Pow(2, body[4] / 32.0));
            }
            cursor += 1 + length;
        }
    }

    #region Gamut-coverage geometry (shoelace area + convex clipping; counter-clockwise polygons, y up)

    // Rec.709 / sRGB and DCI-P3 primaries; NTSC 1953 gamut area for the classic "% of NTSC" figure.
    internal static readonly (double x, double y)[] Srgb = { (0.64, 0.33), (0.30, 0.60), (0.15, 0.06) };
    internal static readonly (double x, double y)[] DciP3 = { (0.68, 0.32), (0.265, 0.69), (0.15, 0.06) };
    internal static readonly (double x, double y)[] Ntsc1953 = { (0.67, 0.33), (0.21, 0.71), (0.14, 0.08) };

    /// <summary>
    /// Shoelace formula: the list wraps so the last vertex pairs with the first, and the absolute
    /// value makes the area independent of winding.
    /// </summary>
    internal static double Area(IReadOnlyList<(double x, double y)> polygon)
    {
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var (x1, y1) = polygon[i];
            var (x2, y2) = polygon[(i + 1) % polygon.Count];
            sum += x1 * y2 - x2 * y1;
        }
        return Math.Abs(sum) / 2;
    }

    /// <summary>Sutherland–Hodgman clipping of <paramref name="subject"/> against the convex
    /// <paramref name="clip"/>; both wound counter-clockwise in X-right/Y-up coordinates.</summary>
    internal static double IntersectionArea(IReadOnlyList<(double x, double y)> subject, IReadOnlyList<(double x, double y)> clip)
    {
        // Both polygons are put in counter-clockwise order first because Inside treats the left of
        // each edge as inside; clockwise input would invert the test.
        var clipCcw = CounterClockwise(clip);
        var output = CounterClockwise(subject);
        // Each clip edge trims the polygon in turn, and once nothing remains the remaining edges
        // are skipped.
        for (int i = 0; i < clipCcw.Count && output.Count > 0; i++)
        {
            var (ax, ay) = clipCcw[i];
            var (bx, by) = clipCcw[(i + 1) % clipCcw.Count];
            // Inside = on the left of a→b for counter-clockwise winding.
            static bool Inside((double x, double y) p, (double x, double y) a, (double x, double y) b) =>
                (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) >= 0;
            // Line–line intersection of segment p–q with the infinite clip edge a–b.
            static (double x, double y) Cross((double x, double y) p, (double x, double y) q,
                (double x, double y) a, (double x, double y) b)
            {
                double a1 = b.y - a.y, b1 = a.x - b.x, c1 = a1 * a.x + b1 * a.y;
                double a2 = q.y - p.y, b2 = p.x - q.x, c2 = a2 * p.x + b2 * p.y;
                double det = a1 * b2 - a2 * b1;
                // Near-parallel lines, with |det| under 1e-12, return p instead of dividing by
                // almost zero.
                return Math.Abs(det) < 1e-12 ? p : ((b2 * c1 - b1 * c2) / det, (a1 * c2 - a2 * c1) / det);
            }
            var input = output;
            output = new List<(double x, double y)>();
            for (int j = 0; j < input.Count; j++)
            {
                var current = input[j];
                var previous = input[(j + input.Count - 1) % input.Count];
                bool currentInside = Inside(current, (ax, ay), (bx, by));
                bool previousInside = Inside(previous, (ax, ay), (bx, by));
                // Four cases per edge: in to in keeps current, out to in adds the crossing then
                // current, in to out adds only the crossing, out to out adds nothing.
                if (currentInside)
                {
                    if (!previousInside) output.Add(Cross(previous, current, (ax, ay), (bx, by)));
                    output.Add(current);
                }
                else if (previousInside)
                {
                    output.Add(Cross(previous, current, (ax, ay), (bx, by)));
                }
            }
        }
        // Fewer than three vertices is a point or a segment, counted as no overlap.
        return output.Count < 3 ? 0 : Area(output);
    }

    /// <summary>
    /// Returns a copy, so a shared array such as Srgb is never reversed in place; a negative signed
    /// area means clockwise.
    /// </summary>
    private static List<(double x, double y)> CounterClockwise(IReadOnlyList<(double x, double y)> polygon)
    {
        var list = polygon.ToList();
        double sum = 0;
        for (int i = 0; i < list.Count; i++) sum += list[i].x * list[(i + 1) % list.Count].y - list[(i + 1) % list.Count].x * list[i].y;
        if (sum < 0) list.Reverse();
        return list;
    }

    #endregion
}
