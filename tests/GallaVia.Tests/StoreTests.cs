/*
 * Each store is checked by writing through one instance and reading through a fresh one, so only
 * what reached disk counts. Some tests then overwrite a store's file by hand to see what a reload
 * does with content it cannot use. The files land in the folder `TestData` points `XDG_DATA_HOME`
 * at.
 */
using System.Text;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;
using Xunit;

namespace GallaVia.Tests;

/// <summary>The app's files, all in one folder, so these run one after another.</summary>
public class StoreTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedAndABrokenFileGivesDefaults()
    {
        var settings = new AppSettingsService();
        settings.SetLanguage(AppLanguage.English);
        settings.SetDismissedUpdateVersion("2.1.0");
        // A second instance has no memory of the first, so these values must come from the saved
        // file.
        var again = new AppSettingsService();
        Assert.Equal("en", again.Current.Language);
        Assert.Equal("2.1.0", again.Current.DismissedUpdateVersion);

        // A file naming a language outside the supported set is expected to load as "fa", not as
        // "de".
        File.WriteAllText(Path.Combine(TestData.AppFolder, "settings.json"), "{\"language\":\"de\"}");
        Assert.Equal("fa", new AppSettingsService().Current.Language);
        // Unparseable JSON must not throw; the load falls back to defaults, so the dismissed
        // version is gone.
        File.WriteAllText(Path.Combine(TestData.AppFolder, "settings.json"), "{ broken");
        Assert.Null(new AppSettingsService().Current.DismissedUpdateVersion);
    }

    [Fact]
    public void ASessionIsResumedUntilItIsDoneOrBroken()
    {
        var store = new BenchmarkSessionStore();
        // All three planned steps are ones a "single" test allows, and only "ram" is done, so the
        // session should resume.
        var session = new BenchmarkSession { PaidTestType = "single", PlannedSteps = ["ram", "cpu", "gpu"], CompletedSteps = ["ram"] };
        store.Save(session);
        var resumed = store.LoadResumable();
        Assert.NotNull(resumed);
        Assert.Equal(session.SessionId, resumed.SessionId);
        // Step ids map to modules in planned order: "cpu" to the CPU benchmark and "gpu" to the
        // GPU benchmark, with the completed "ram" left out.
        Assert.Equal([TestModule.CpuBenchmark, TestModule.GpuBenchmark], resumed.RemainingModules);
        // Specs whose CPU name is null are expected not to match a default `SystemSpecs`.
        Assert.False(SessionDeviceInfo.From(new SystemSpecs { CpuName = null! }).Matches(new SystemSpecs()));

        session.CompletedSteps = ["ram", "cpu", "gpu"];
        store.Save(session);
        Assert.Null(store.LoadResumable());

        // "display" was never planned, and the test expects such a session not to be resumed.
        session.CompletedSteps = ["ram", "display"];
        store.Save(session);
        Assert.Null(store.LoadResumable());

        var path = Path.Combine(TestData.AppFolder, "benchmark-session.json");
        // An unreadable session file gives null and is deleted, as the next assert checks.
        File.WriteAllText(path, "not json");
        Assert.Null(store.LoadResumable());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void UploadedRunsAreKeptPerSite()
    {
        var state = new BenchmarkSubmissionStateService();
        state.MarkRunsUploaded("weldavan.example", ["a", "b"]);
        // "b" is marked twice but listed once, so ids from both calls merge as a set.
        state.MarkRunsUploaded("weldavan.example", ["b", "c"]);
        Assert.Equal(["a", "b", "c"], state.LoadUploadedRunIds("weldavan.example").Order());
        // A site whose name only extends the first one has its own empty list.
        Assert.Empty(new BenchmarkSubmissionStateService().LoadUploadedRunIds("weldavantech.example"));

        state.SaveAccumulatedReport(new FinalBenchmarkReport { CpuResult = new CpuBenchmarkResult { Score = 1234 } });
        Assert.Equal(1234, state.LoadAccumulatedReport()?.CpuResult?.Score);
    }

    [Fact]
    public void StorageResultAndExternalSettingsSurviveARestartAndTheCsvHoldsTheScores()
    {
        new StorageResultStore().Save(new StorageBenchmarkResult { TargetFolder = "/tmp", SeqReadMBps = 812.5 });
        Assert.Equal(812.5, new StorageResultStore().Load()?.SeqReadMBps);

        var external = new ExternalBenchmarkSettingsService();
        external.SetExePath(ExternalBenchmarkApp.Cinebench2026, "/opt/cb/Cinebench.exe");
        external.SetResult(ExternalBenchmarkApp.Cinebench2026, new ExternalBenchmarkResult { SingleCoreScore = 120, MultiCoreScore = 980 });
        var loaded = new ExternalBenchmarkSettingsService().Get(ExternalBenchmarkApp.Cinebench2026);
        Assert.Equal("/opt/cb/Cinebench.exe", loaded.ExePath);
        Assert.Equal(980, loaded.LastResult?.MultiCoreScore);

        new ExternalBenchmarkCsvService().WriteResults(
            new Dictionary<ExternalBenchmarkApp, ExternalBenchmarkResult> { [ExternalBenchmarkApp.Cinebench2026] = loaded.LastResult! },
            null,
            new StorageBenchmarkResult { SeqReadMBps = 812.5 });
        // The CSV is read from `Assets` under the app's base directory, not from the redirected
        // data folder.
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Assets", "apps benchmarks.csv"), Encoding.UTF8);
        // Row 1 holds the Cinebench single-core (120) and multi-core (980) scores in columns 4 and
        // 5.
        Assert.Equal("Scores,,,120,980,,,", lines[1]);
        Assert.StartsWith("Scores,,,812.5,", lines[5]);
    }
}
