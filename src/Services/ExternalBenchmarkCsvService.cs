/*
 * Builds a CSV with CPU, GPU and storage sections, each a headings row followed by a Scores row,
 * and writes it into an Assets folder beside the application, replacing any earlier file. The
 * column arrays supply both the heading text and which app's result fills each cell, so headings
 * and scores come out in the same order. Numbers pass through one invariant-culture format and
 * every field through minimal quoting before AppendRow joins them.
 */
using System.IO;
using System.Text;
using GallaVia.Models;

namespace GallaVia.Services;

/// <summary>
/// Writes the comparison sheet (Assets/apps benchmarks.csv): a headings row and a scores row each for the
/// CPU workloads, the GPU workloads and storage, with Weldavan's own figures beside the external apps'.
/// The sheet is rewritten whole on every call; a figure this run didn't produce is left blank.
/// </summary>
public sealed class ExternalBenchmarkCsvService : IExternalBenchmarkCsvService
{
    private const string FileName = "apps benchmarks.csv";

    /// <summary>
    /// Column identity: the app whose result fills the cell, and the heading written above it.
    /// </summary>
    private static readonly (ExternalBenchmarkApp App, string Heading)[] CpuColumns =
    {
        (ExternalBenchmarkApp.Cinebench2024, "Cinebench 2024 Single Core"),
        (ExternalBenchmarkApp.Cinebench2024, "Cinebench 2024 Multi Core"),
        (ExternalBenchmarkApp.Cinebench2026, "Cinebench 2026 Single Core"),
        (ExternalBenchmarkApp.Cinebench2026, "Cinebench 2026 Multi Core"),
        (ExternalBenchmarkApp.Geekbench7, "Geekbench 7 Single Core"),
        (ExternalBenchmarkApp.Geekbench7, "Geekbench 7 Multi Core"),
    };

    /// <summary>
    /// Every GPU cell reads the app's GpuScore; unlike the CPU columns, the heading text plays no
    /// part in choosing the value.
    /// </summary>
    private static readonly (ExternalBenchmarkApp App, string Heading)[] GpuColumns =
    {
        (ExternalBenchmarkApp.Cinebench2026, "Cinebench 2026 GPU"),
        (ExternalBenchmarkApp.Geekbench7, "Geekbench 7 GPU"),
    };

    public void WriteResults(
        IReadOnlyDictionary<ExternalBenchmarkApp, ExternalBenchmarkResult> results,
        FinalBenchmarkReport? weldavanReport = null,
        StorageBenchmarkResult? ssdResult = null)
    {
        // Only IOException is swallowed; any other exception from creating the folder or writing
        // the file reaches the caller.
        try
        {
            // CreateDirectory does nothing when the folder already exists, so repeat runs reuse
            // it.
            string assets = Path.Combine(AppContext.BaseDirectory, "Assets");
            Directory.CreateDirectory(assets);
            string csvPath = Path.Combine(assets, FileName);
            var builder = new StringBuilder();

            var cpuHeadings = CpuColumns
                .Select(c => c.Heading)
                .Append("Weldavan CPU")
                .ToList();
            // The heading text picks the value: "Single" reads SingleCoreScore, "Multi" reads
            // MultiCoreScore, and a heading with neither gives a blank. The tool's own CPU score
            // is appended last to match its heading.
            var scoreCells = CpuColumns
                .Select(c => FormatScore(results, c.App, c.Heading.Contains("Multi"), c.Heading.Contains("Single")))
                .Append(FormatNullable(weldavanReport?.CpuResult?.Score))
                .ToList();
            // Each row's first cell is the section label, so the values under a Scores row line up
            // with the headings from the second column on.
            AppendRow(builder, "CPU workloads", cpuHeadings);
            AppendRow(builder, "Scores", scoreCells);

            var gpuHeadings = GpuColumns
                .Select(c => c.Heading)
                .Append("Weldavan GPU (avg fps)")
                .ToList();
            var gpuCells = GpuColumns
                .Select(c => FormatGpuScore(results, c.App))
                .Append(FormatNullable(weldavanReport?.GpuResult?.AverageFps))
                .ToList();
            AppendRow(builder, "GPU Workloads", gpuHeadings);
            AppendRow(builder, "Scores", gpuCells);

            AppendRow(builder, "Storage", new[]
            {
                "Weldavan RAM Read (MB/s)", "Weldavan RAM Write (MB/s)",
                "SSD Seq Read (MB/s)", "SSD Seq Write (MB/s)",
                "SSD Random Read (MB/s)", "SSD Random Write (MB/s)",
                "SSD RND4K Q1T1 Read (MB/s)", "SSD RND4K Q1T1 Write (MB/s)",
            });
            // These eight values must stay in the same order as the eight headings above; a
            // missing memory or SSD result, or a missing queue-depth-1 entry, leaves that cell
            // blank.
            AppendRow(builder, "Scores", new[]
            {
                FormatNullable(weldavanReport?.MemoryResult?.AverageReadThroughputMBps),
                FormatNullable(weldavanReport?.MemoryResult?.AverageWriteThroughputMBps),
                FormatNullable(ssdResult?.SeqReadMBps),
                FormatNullable(ssdResult?.SeqWriteMBps),
                FormatNullable(ssdResult?.RandomReadMBps),
                FormatNullable(ssdResult?.RandomWriteMBps),
                FormatNullable(ssdResult?.RandomQ1Read?.MBps),
                FormatNullable(ssdResult?.RandomQ1Write?.MBps),
            });

            // The whole file is replaced each time, written as UTF-8 with a byte-order mark.
            File.WriteAllText(csvPath, builder.ToString(), new UTF8Encoding(true));
        }
        catch (IOException)
        {
            // The sheet simply isn't updated this run.
        }
    }

    /// <summary>Formats a nullable numeric CSV cell: blank when there is no value.</summary>
    private static string FormatNullable(double? value) =>
        value?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
        ?? string.Empty;

    /// <summary>
    /// An app's single- or multi-core CPU score for this device, blank when this run didn't measure that app.
    /// </summary>
    private static string FormatScore(
        IReadOnlyDictionary<ExternalBenchmarkApp, ExternalBenchmarkResult> results,
        ExternalBenchmarkApp app, bool isCpuMulti, bool isSingle)
    {
        // An app absent from results gives a blank in both of its columns.
        if (!results.TryGetValue(app, out var result)) return string.Empty;

        // isSingle wins if both flags are set; 1234.567 formats as "1234.57" and 12.0 as "12",
        // with '.' as the decimal point whatever the user's culture.
        double? value = isSingle ? result.SingleCoreScore : isCpuMulti ? result.MultiCoreScore : null;
        return value?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>Same shape as <see cref="FormatScore"/> but for the app's GPU score.</summary>
    private static string FormatGpuScore(
        IReadOnlyDictionary<ExternalBenchmarkApp, ExternalBenchmarkResult> results,
        ExternalBenchmarkApp app) =>
        results.TryGetValue(app, out var result) && result.GpuScore is { } value
            ? value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// Fields are separated by commas and rows end in CRLF, the line ending RFC 4180 uses.
    /// </summary>
    private static void AppendRow(StringBuilder sb, string label, IEnumerable<string> fields)
    {
        sb.Append(EscapeCsvField(label));
        foreach (string field in fields)
        {
            sb.Append(',');
            sb.Append(EscapeCsvField(field));
        }
        sb.Append("\r\n");
    }

    private static string EscapeCsvField(string field)
    {
        // Empty stays empty, which is how missing figures show as blank cells.
        if (field.Length == 0) return field;
        // RFC 4180 minimal quoting: a field is only wrapped in quotes when it actually needs them.
        if (field.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return field;
        // Quotes inside are doubled within the wrapping quotes, so He said "hi" becomes "He said
        // ""hi""".
        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }
}

public interface IExternalBenchmarkCsvService
{
    void WriteResults(
        IReadOnlyDictionary<ExternalBenchmarkApp, ExternalBenchmarkResult> results,
        FinalBenchmarkReport? weldavanReport = null,
        StorageBenchmarkResult? ssdResult = null);
}
