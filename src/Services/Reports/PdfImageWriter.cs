/*
 * Builds a PDF byte by byte into a stream, where each page is one JPEG drawn over an A4 page with
 * optional URI link annotations. Write emits the header, catalog, page tree and info objects, then
 * three objects per page, calling Begin to record each object's byte offset before writing it.
 * Those offsets, counted by the private Writer rather than read from the stream, feed the
 * cross-reference table and trailer written last. PageObject fixes the numbering, so the page tree
 * can reference page objects before they exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GallaVia.Services.Reports;

/// <summary>A clickable box on a page, with a top-left origin, in PDF points.</summary>
public sealed record PdfLink(double X, double Y, double Width, double Height, string Uri);

/// <summary>One page of report content as a JPEG image, plus its clickable links.</summary>
public sealed record PdfPage(byte[] Jpeg, int PixelWidth, int PixelHeight, IReadOnlyList<PdfLink> Links);

/// <summary>
/// Writes a plain PDF 1.4 file whose pages are each a single JPEG image stretched over an A4 page.
/// PDF has no concept of a clickable region on an image, so each <see cref="PdfLink"/>
/// is emitted as a Link annotation on top of it.
/// </summary>
public static class PdfImageWriter
{
    public const double PageWidthPt = 595.28;   // A4 width
    public const double PageHeightPt = 841.89;  // A4 height

    /// <summary>Object layout: 1 catalog, 2 pages, 3 info, then per page: page / contents / image.</summary>
    public static void Write(Stream output, IReadOnlyList<PdfPage> pages, string title)
    {
        // An empty page list is rejected before anything reaches the stream.
        if (pages.Count == 0) throw new ArgumentException("A PDF needs at least one page.", nameof(pages));

        var w = new Writer(output);
        // The list index is the object number, so offsets[n] holds where "n 0 obj" starts.
        var offsets = new List<long> { 0 };                               // object 0 is the free-list head
        w.Raw("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");

        Begin(w, offsets, 1);
        w.Raw("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin(w, offsets, 2);
        // Kids uses PageObject, so it names the same numbers the loop below will assign.
        w.Raw("<< /Type /Pages /Count " + pages.Count + " /Kids [" + string.Join(" ", pages.Select((_, i) => PageObject(i) + " 0 R")) + "] >>\nendobj\n");
        Begin(w, offsets, 3);
        // The date is local time with no zone offset.
        w.Raw("<< /Title " + TextString(title) + " /Producer " + TextString("Weldavan Diagnostic & Benchmark") + " /CreationDate (D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>\nendobj\n");

        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var pageObject = PageObject(i);
            // Page i owns three consecutive numbers, for example page 1 gets 7, 8 and 9.
            var contentsObject = pageObject + 1;
            var imageObject = pageObject + 2;

            Begin(w, offsets, pageObject);
            var annots = new StringBuilder();
            foreach (var link in page.Links)
            {
                // PDF's origin is the bottom-left corner; the link boxes use a top-left one.
                double left = link.X, right = link.X + link.Width;
                // Example: Y 100 and Height 20 give bottom 841.89 - 120 = 721.89 and top 741.89.
                double bottom = PageHeightPt - (link.Y + link.Height), top = PageHeightPt - link.Y;
                annots.Append("<< /Type /Annot /Subtype /Link /Border [0 0 0] /Rect [")
                    .Append(N(left)).Append(' ').Append(N(bottom)).Append(' ')
                    .Append(N(right)).Append(' ').Append(N(top)).Append("] /A << /S /URI /URI ")
                    .Append(AsciiString(link.Uri)).Append(" >> >> ");
            }
            w.Raw("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "
                + N(PageWidthPt) + " " + N(PageHeightPt)
                + "] /Resources << /XObject << /Im0 " + imageObject + " 0 R >> >> /Contents " + contentsObject + " 0 R"
                + (annots.Length > 0 ? " /Annots [" + annots + "]" : string.Empty)
                + " >>\nendobj\n");

            // The cm matrix scales the image's unit square to the full page, so the JPEG is
            // stretched to A4 whatever its pixel aspect.
            var content = Encoding.ASCII.GetBytes(
                $"q {N(PageWidthPt)} 0 0 {N(PageHeightPt)} 0 0 cm /Im0 Do Q\n");
            Begin(w, offsets, contentsObject);
            // Length counts only the content bytes, not the stream keywords around them.
            w.Raw("<< /Length " + content.Length + " >>\nstream\n");
            w.Bytes(content);
            w.Raw("endstream\nendobj\n");

            Begin(w, offsets, imageObject);
            // DCTDecode lets the JPEG bytes go in unchanged; Width and Height must match the
            // encoded image.
            w.Raw("<< /Type /XObject /Subtype /Image /Width " + page.PixelWidth + " /Height " + page.PixelHeight
                + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + page.Jpeg.Length + " >>\nstream\n");
            w.Bytes(page.Jpeg);
            w.Raw("\nendstream\nendobj\n");
        }

        // The xref table: the uncompressed format every reader understands.
        var xrefOffset = w.Position;
        var objectCount = offsets.Count;
        // Each xref entry is exactly 20 bytes, and objectCount is the highest object number plus
        // one.
        w.Raw("xref\n0 " + objectCount + "\n0000000000 65535 f \n");
        for (var i = 1; i < objectCount; i++)
            w.Raw(offsets[i].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        w.Raw("trailer\n<< /Size " + objectCount + " /Root 1 0 R /Info 3 0 R >>\nstartxref\n" + xrefOffset + "\n%%EOF\n");
    }

    private static void Begin(Writer w, List<long> offsets, int objectNumber)
    {
        while (offsets.Count <= objectNumber) offsets.Add(0);
        // Objects are written in ascending order, so the zero fill only pads gaps that are
        // immediately filled.
        offsets[objectNumber] = w.Position;
        w.Raw(objectNumber + " 0 obj\n");
    }

    /// <summary>
    /// Invariant culture keeps a dot as separator; up to three decimals, so 1.0 becomes "1".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>PDF strings are bytes; UTF-16BE with a BOM is the portable way to spell Unicode.</summary>
    private static string TextString(string text)
    {
        var b = new StringBuilder("<FEFF");
        // Each UTF-16 code unit becomes four hex digits, so "Hi" gives <FEFF00480069>; surrogate
        // pairs stay as two units.
        foreach (var ch in text) b.Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
        return b.Append('>').ToString();
    }

    /// <summary>URLs in Link annotations may stay ASCII: drop anything else and escape the string delimiters.</summary>
    private static string AsciiString(string text)
    {
        var b = new StringBuilder("(");
        foreach (var ch in text)
        {
            // A backslash goes before the delimiter itself, so "a(b" becomes (a\(b).
            if (ch == '(' || ch == ')' || ch == '\\') b.Append('\\');
            // Any character at or above 128 turns into a question mark.
            b.Append(ch < 128 ? ch : '?');
        }
        return b.Append(')').ToString();
    }

    /// <summary>
    /// Objects 1 to 3 are fixed, so page objects start at 4.
    /// </summary>
    internal static int PageObject(int index) => 4 + index * 3;

    private sealed class Writer
    {
        private readonly Stream _stream;
        public Writer(Stream stream) => _stream = stream;
        /// <summary>
        /// Counted from the first byte written, so xref offsets match the PDF even if the stream
        /// did not start at zero.
        /// </summary>
        public long Position { get; private set; }
        /// <summary>
        /// Latin-1 maps every character up to 255 to one byte, keeping the header's high characters
        /// single bytes.
        /// </summary>
        public void Raw(string text) => Bytes(Encoding.Latin1.GetBytes(text));
        public void Bytes(byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
            Position += bytes.Length;
        }
    }
}
