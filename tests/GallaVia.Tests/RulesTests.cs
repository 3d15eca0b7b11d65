/*
 * Checks the scoring and parsing rules behind the test-suite jobs with fixed inputs. These cover
 * CPU score and slowdown arithmetic, the device grade and report merging, and GPU telemetry
 * summaries and run statistics. They also cover a hand-built EDID block turned into display lines,
 * the PDF writer's object table, and small lookups for storage failures, form factor and
 * screen-washer durations. Each test builds its inputs in code and asserts exact outputs, so any
 * change to a rule's numbers shows up here.
 */
using System.Text;
using GallaVia.Helpers;
using GallaVia.Models;
using GallaVia.Services;
using GallaVia.Services.Reports;
using GallaVia.ViewModels;
using Xunit;

namespace GallaVia.Tests;

/// <summary>
/// The rules under the test suite's jobs. Their view-models stand on WPF's WindowsBase, which
/// does not load on Linux, so the services and rules are driven directly.
/// </summary>
public class RulesTests
{
    [Fact]
    public async Task ACancelledCpuRunStopsWithItsProgressReported()
    {
        var progress = new Collect<CpuBenchmarkProgress>();
        // The stress run is asked for 10 s but cancelled after 300 ms. It must still have reported
        // reaching the multi-core phase before the cancellation surfaces.
        using var stop = new CancellationTokenSource(300);
        var engine = new BenchmarkEngine(new HardwareInfoService());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            engine.RunCpuStressTestAsync(TimeSpan.FromSeconds(10), progress, stop.Token));
        Assert.Contains(progress.Items, p => p.Phase == CpuBenchmarkPhase.MultiCore);

        // The numbers fit 19505 / 9752.5 × 1000 = 2000. A zero time gives 0 rather than a division
        // by zero.
        Assert.Equal(2000.0, BenchmarkEngine.ScoreFromMs(19505, 9752.5, 1000));
        Assert.Equal(0.0, BenchmarkEngine.ScoreFromMs(19505, 0));
        (double, long)[] Samples(params long[] units) => units.Select((u, i) => (i * 1000.0, u)).ToArray();
        // A steady 1000 units per second gives 1.0, and the same start with a slowed tail gives
        // 0.667. Only five samples, or counts this small, are expected to give no ratio at all.
        Assert.Equal(1.0, BenchmarkEngine.EndToStartRateRatio(Samples(0, 1000, 2000, 3000, 4000, 5000, 6000, 7000, 8000)));
        Assert.Equal(0.667, BenchmarkEngine.EndToStartRateRatio(Samples(0, 1000, 2000, 3000, 4000, 5000, 6000, 6500, 7000)));
        Assert.Null(BenchmarkEngine.EndToStartRateRatio(Samples(0, 1000, 2000, 3000, 4000)));
        Assert.Null(BenchmarkEngine.EndToStartRateRatio(Samples(0, 10, 20, 30, 40, 50)));
    }

    [Fact]
    public void TheDeviceGradeFollowsTheHardwareChecks()
    {
        // Builds a report holding only a keyboard result with the given number of missing keys
        // and, if given, the audio outcome. The scores noted below fall by 2 per missing key,
        // floored at 0.
        string? Grade(int missingKeys, bool? audio = null) => BenchmarkScoring.ComputeDeviceGrade(new FinalBenchmarkReport
        {
            KeyboardResult = new KeyboardTestResult { MissingKeys = Enumerable.Repeat("K", missingKeys).ToList() },
            AudioPassed = audio,
        });
        // An empty report has no grade and an overall score of 0.
        Assert.Null(BenchmarkScoring.ComputeDeviceGrade(new FinalBenchmarkReport()));
        Assert.Equal(0, BenchmarkScoring.CalculateOverallScore(new FinalBenchmarkReport()));
        Assert.Equal("S", Grade(3, true));      // (94 + 100) / 2 = 97
        Assert.Equal("A", Grade(5));            // 90
        Assert.Equal("B", Grade(6));            // 88
        Assert.Equal("C", Grade(20));           // 60
        Assert.Equal("D", Grade(21));           // 58
        Assert.Equal("D", Grade(80));           // never below 0

        // Results measured under another scoring version are dropped before a merge.
        var old = new FinalBenchmarkReport
        {
            CpuResult = new CpuBenchmarkResult { ScoringVersion = BenchmarkEngine.ScoringVersion },
            GpuResult = new GpuBenchmarkResult { ScoringVersion = BenchmarkScoring.GpuScoringVersion },
        };
        // Matching versions drop nothing and return false. Once the GPU version is set to 0, the
        // call returns true and removes only the GPU result.
        Assert.False(BenchmarkScoring.DropIncompatibleResults(old));
        old.GpuResult.ScoringVersion = 0;                                  // stored before versions: 3
        Assert.True(BenchmarkScoring.DropIncompatibleResults(old));
        Assert.NotNull(old.CpuResult);
        Assert.Null(old.GpuResult);

        // A merge keeps what the new report lacks and takes what it holds.
        old.AudioPassed = true;
        old.KeyboardResult = new KeyboardTestResult();
        // The new report sets only MicCameraPassed and CameraBypassed. So the CPU and keyboard
        // results, compared by reference, and the audio outcome must come from the old report.
        var merged = BenchmarkScoring.Merge(old, new FinalBenchmarkReport { MicCameraPassed = false, CameraBypassed = true });
        Assert.Same(old.CpuResult, merged.CpuResult);
        Assert.Same(old.KeyboardResult, merged.KeyboardResult);
        Assert.True(merged.AudioPassed);
        Assert.True(merged.CameraBypassed);
        Assert.Equal(66.7, merged.OverallScore);                           // (100 + 100 + 0) / 3
        // A new report with an input outcome clears the old keyboard result even though it carries
        // none itself.
        var retyped = BenchmarkScoring.Merge(merged, new FinalBenchmarkReport { InputPassed = false });
        Assert.Null(retyped.KeyboardResult);                               // a new input run replaces the old
    }

    [Fact]
    public void GpuTelemetryIsSummedOverTheMeasuredStageOnly()
    {
        // Wraps one reading, taken at time 0, in the given stage.
        GpuTelemetrySample Sample(GpuBenchmarkStage stage, double? clock, ulong? reasons, int? state) =>
            new(0, stage, new GpuTelemetryReading { GraphicsClockMHz = clock, ClockLimitReasons = reasons, PerformanceState = state });
        var run = new GpuRaymarchRunResult
        {
            AdapterName = "Adapter",
            Telemetry =
            [
                Sample(GpuBenchmarkStage.WarmUp, 1000, 0x40, 3),
                Sample(GpuBenchmarkStage.Measuring, 1800, 0x04, 0),
                Sample(GpuBenchmarkStage.Measuring, null, 0x20, 2),
                Sample(GpuBenchmarkStage.Measuring, 1900, null, null),
            ],
        };
        // The warm-up sample is left out: its 1000 MHz clock is not the minimum and its 0x40
        // reason is not listed. Among the three measuring samples, nulls are skipped field by
        // field. So the mean clock is (1800 + 1900) / 2 = 1850, and each share counts one of the
        // two samples that report that field.
        var scored = run.ScoredTelemetry!;
        Assert.Equal(3, scored.Samples);
        Assert.Equal(1850, scored.MeanClockMHz);
        Assert.Equal(1800, scored.MinClockMHz);
        Assert.Equal(0.5, scored.PowerCappedShare);
        Assert.Equal(0.5, scored.ThermalLimitedShare);
        Assert.Equal(0.5, scored.FullPerformanceShare);
        Assert.Equal("SwPowerCap, SwThermalSlowdown", scored.ReasonsSeen);
        // No sample reports power, so the mean power stays null. A run with no telemetry gives no
        // summary at all.
        Assert.Null(scored.MeanPowerWatts);
        Assert.Null(new GpuRaymarchRunResult { AdapterName = "Adapter" }.ScoredTelemetry);

        // An odd count takes the middle value, 51; an even count averages the two middle values,
        // (2 + 3) / 2 = 2.5.
        Assert.Equal(51, GpuRaymarchBenchmark.Median([50, 52, 51, 49, 53]));
        Assert.Equal(2.5, GpuRaymarchBenchmark.Median([1, 2, 3, 4]));
        // Spread is the range over the median, (53 − 49) / 51 × 100. A single value has no spread.
        Assert.Equal(4 / 51.0 * 100, GpuRaymarchBenchmark.SpreadPercent([50, 52, 51, 49, 53]), 6);
        Assert.Equal(0, GpuRaymarchBenchmark.SpreadPercent([50]));
    }

    /// <summary>
    /// Builds a 128-byte EDID base block: the fixed eight-byte header, maker and product codes,
    /// date, version, the three sRGB primaries, one timing descriptor and a name descriptor.
    /// </summary>
    private static byte[] Edid()
    {
        var e = new byte[128];
        new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 }.CopyTo(e, 0);
        e[8] = 0x10; e[9] = 0xAC;                          // DEL
        e[10] = 0x34; e[11] = 0x12;                        // product 1234
        e[16] = 10; e[17] = 33;                            // week 10 of 2023
        e[18] = 1; e[19] = 4; e[20] = 0xA5;                // EDID 1.4, digital, 8 bits
        // These two bytes give the coarse size in centimetres. The parse is expected to take the
        // descriptor's millimetres instead, so the size is not flagged as approximate.
        e[21] = 60; e[22] = 34;
        (double x, double y)[] srgb = [(0.64, 0.33), (0.30, 0.60), (0.15, 0.06)];
        // Each coordinate becomes a 10-bit value, coordinate × 1024 rounded. Its top 8 bits go to
        // bytes 27 to 32, and its low 2 bits are packed two per value from the top of byte 25
        // (first four values) or byte 26. For red x, 0.64 × 1024 = 655.36 → 655, so byte 27 gets
        // 163 and byte 25 gets 3 << 6.
        for (int i = 0; i < 6; i++)
        {
            int v = (int)Math.Round((i % 2 == 0 ? srgb[i / 2].x : srgb[i / 2].y) * 1024);
            e[27 + i] = (byte)(v >> 2);
            e[i < 4 ? 25 : 26] |= (byte)((v & 3) << (6 - 2 * (i % 4)));
        }
        e[54] = 0x01; e[55] = 0x1D;                        // a timing descriptor: 597 × 336 mm
        e[66] = 0x55; e[67] = 0x50; e[68] = 0x21;
        e[75] = 0xFC;                                      // the product name
        // The name fills the 13-byte text field from offset 77 and ends with a newline, as EDID
        // text fields do.
        Encoding.ASCII.GetBytes("DELL U2723QE\n").CopyTo(e, 77);
        return e;
    }

    [Fact]
    public void EdidBytesBecomeTheDisplayPanelLines()
    {
        var info = new DisplayPanelInfo();
        Assert.True(EdidParser.TryParse(Edid(), info));
        Assert.Equal(("DEL", "Dell", "1234", "DELL U2723QE"), (info.MakerCode, info.MakerName, info.ProductCode, info.Model));
        Assert.Equal((2023, 10, 8), (info.ManufactureYear, info.ManufactureWeek, info.BitsPerColor));
        Assert.Equal((597, 336, false), (info.WidthMm, info.HeightMm, info.SizeIsApproximate));
        // With the primaries set to the sRGB ones, coverage comes out at 100%.
        Assert.Equal(100, info.SrgbCoveragePercent!.Value, 0);

        var panel = new DisplayPanelViewModel(info);
        Assert.Equal("DELL U2723QE", panel.Title);
        var values = panel.Lines.Select(l => l.Value).ToList();
        Assert.Contains("Dell (DEL 1234)", values);
        Assert.Contains("8-bit", values);
        Assert.Contains(values, v => v.StartsWith("sRGB 100% · DCI-P3 "));
        Assert.False(DisplayInfoService.DescribeConnection(17).IsInternal);

        var broken = Edid();
        // A wrong first header byte must fail the parse without filling any field. A block one
        // byte short, or null, fails as well.
        broken[0] = 0x01;
        var untouched = new DisplayPanelInfo();
        Assert.False(EdidParser.TryParse(broken, untouched));
        Assert.Null(untouched.MakerCode);
        Assert.False(EdidParser.TryParse(Edid()[..127], untouched));
        Assert.False(EdidParser.TryParse(null, untouched));
    }

    [Fact]
    public void ThePdfFileHoldsEveryPageAndAWorkingCrossReference()
    {
        // The image bytes are only a JPEG start and end marker. The link is given in top-down page
        // coordinates.
        var page = new PdfPage([0xFF, 0xD8, 0xFF, 0xD9], 2, 3, [new PdfLink(10, 100, 50, 20, "https://example.test/r")]);
        using var output = new MemoryStream();
        PdfImageWriter.Write(output, [page, page with { Links = [] }], "Report");
        // Latin-1 maps each byte to one character, so string positions below equal byte offsets in
        // the file.
        var text = Encoding.Latin1.GetString(output.ToArray());

        Assert.StartsWith("%PDF-1.4", text);
        Assert.Contains("/Count 2 /Kids [4 0 R 7 0 R]", text);
        // The link's y is flipped against a page 841.89 points high: 841.89 − 100 = 741.89 for the
        // top and 741.89 − 20 = 721.89 for the bottom. Its x runs from 10 to 10 + 50.
        Assert.Contains("/Rect [10 721.89 60 741.89] /A << /S /URI /URI (https://example.test/r)", text);
        Assert.EndsWith("%%EOF\n", text);
        // startxref gives the byte offset of the cross-reference table. After the table's keyword
        // line, its subsection line and the free entry for object 0, each of the next nine lines
        // must start with a 10-digit offset that lands on the matching object header.
        var xref = int.Parse(text[(text.LastIndexOf("startxref\n") + 10)..].Split('\n')[0]);
        var entries = text[xref..].Split('\n').Skip(3).Take(9).ToList();
        for (int i = 0; i < entries.Count; i++)
            Assert.StartsWith($"{i + 1} 0 obj", text[int.Parse(entries[i][..10])..]);

        // Writing with no pages is refused.
        Assert.Throws<ArgumentException>(() => PdfImageWriter.Write(new MemoryStream(), [], "Report"));
    }

    [Fact]
    public async Task TheStorageBenchmarkRefusesAFolderThatIsNotThere()
    {
        var engine = new StorageBenchmarkEngine();
        var missing = await Assert.ThrowsAsync<StorageBenchmarkException>(() =>
            engine.RunAsync(Path.Combine(TestData.Root, "no-such-folder"), null, CancellationToken.None));
        Assert.Equal(StorageBenchmarkFailure.TargetUnavailable, missing.Reason);
    }

    [Fact]
    public void TheUploadKnowsTheMachinesFormFactor()
    {
        // A laptop chassis type wins even beside a desktop one. With the second argument true, a
        // desktop type alone gives unknown and no type gives laptop; type 2 alone gives unknown.
        Assert.Equal("laptop", BenchmarkUploadBuilder.FormFactorFromChassis([3, 10], false));
        Assert.Equal("desktop", BenchmarkUploadBuilder.FormFactorFromChassis([3], false));
        Assert.Equal("unknown", BenchmarkUploadBuilder.FormFactorFromChassis([3], true));
        Assert.Equal("laptop", BenchmarkUploadBuilder.FormFactorFromChassis([], true));
        Assert.Equal("unknown", BenchmarkUploadBuilder.FormFactorFromChassis([2], false));
    }

    [Fact]
    public void TheScreenWasherRunsForTheChosenDuration()
    {
        Assert.Equal(TimeSpan.FromMinutes(5), ScreenWasherOptions.ToTimeSpan(ScreenWasherDuration.QuickClean));
        Assert.Equal(TimeSpan.FromMinutes(30), ScreenWasherOptions.ToTimeSpan(ScreenWasherDuration.DeepCycle));
        // Continuous has no end, so it maps to no duration at all.
        Assert.Null(ScreenWasherOptions.ToTimeSpan(ScreenWasherDuration.Continuous));
    }
}
