/*
 * Runs the benchmark engine's stress test for a configurable duration (three minutes by default).
 * Each progress report becomes the current phase plus three capped histories of load, temperature
 * and power. The final result decides the module's outcome from its verification flag alone, and
 * language changes re-raise the localized text properties.
 */
using System.Collections.ObjectModel;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels.Modules;

/// <summary>
/// Runs a fixed CPU workload (see <see cref="IBenchmarkEngine"/>), capturing live
/// load/thermal/power readings into small trending histories and a final score.
/// </summary>
public class CpuBenchmarkViewModel : TestModuleViewModelBase
{
    /// <summary>
    /// Each history keeps at most this many samples, dropping the oldest first.
    /// </summary>
    private const int MaxHistorySamples = 180;

    public static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(3);

    private readonly IBenchmarkEngine _benchmarkEngine;
    private readonly TimeSpan _testDuration;
    private CpuBenchmarkResult? _result;
    private CpuBenchmarkProgress _progress = new();

    public ObservableCollection<double> LoadHistory { get; } = new();
    public ObservableCollection<double> TemperatureHistory { get; } = new();
    public ObservableCollection<double> PowerHistory { get; } = new();

    public CpuBenchmarkViewModel(IBenchmarkEngine benchmarkEngine, TimeSpan? duration = null)
        : base(TestModule.CpuBenchmark, "CPU Benchmark", "Fixed multi-core and single-core workloads, then a sustained soak")
    {
        _benchmarkEngine = benchmarkEngine;
        _testDuration = duration ?? DefaultDuration;

        // Subscribed through WeakEventManager so the shared Loc instance does not keep this view
        // model alive.
        System.Windows.WeakEventManager<Loc, EventArgs>.AddHandler(
            Loc.Instance, nameof(Loc.LanguageChanged),
            (_, _) =>
            {
                OnPropertyChanged(nameof(ReferenceLabel));
                OnPropertyChanged(nameof(PhaseLabel));
                OnPropertyChanged(nameof(IntegrityText));
            });
    }

    public CpuBenchmarkProgress Progress { get => _progress; private set { if (SetField(ref _progress, value)) OnPropertyChanged(nameof(PhaseLabel)); } }

    /// <summary>
    /// Refreshes the properties computed from the result whenever it is replaced.
    /// </summary>
    public CpuBenchmarkResult? Result { get => _result; private set { if (!SetField(ref _result, value)) return; OnPropertyChanged("HasSustainedScore"); OnPropertyChanged(nameof(IntegrityText)); OnPropertyChanged(nameof(IsUnverified)); } }

    public string ReferenceLabel => Loc.F("Cpu.Reference", "AMD Ryzen AI 7 350");

    /// <summary>
    /// Any phase other than single-core or sustained, including the multi-core phase, shows the
    /// multi-core label.
    /// </summary>
    public string PhaseLabel => Progress.Phase switch
    {
        CpuBenchmarkPhase.SingleCore => Loc.T("Cpu.Phase.Single"),
        CpuBenchmarkPhase.Sustained => Loc.T("Cpu.Phase.Sustained"),
        _ => Loc.T("Cpu.Phase.Multi"),
    };

    /// <summary>True once a result holds a sustained-load score; the view shows that score only then.</summary>
    public bool HasSustainedScore => Result?.SustainedScore is not null;

    public bool IsUnverified => Result != null && !Result.ResultsVerified;

    /// <summary>
    /// Empty until a result exists; the unverified text includes the count of wrong results.
    /// </summary>
    public string IntegrityText => Result == null
        ? string.Empty
        : Result.ResultsVerified ? Loc.T("Cpu.Verified") : Loc.F("Cpu.Unverified", Result.WrongResults);

    protected override async Task<bool> ExecuteAsync(CancellationToken cancellationToken)
    {
        // Progress<T> posts each report to the synchronization context captured when it is
        // created; the callback updates Progress before appending the three readings.
        var progress = new Progress<CpuBenchmarkProgress>(p =>
        {
            Progress = p;
            AppendHistory(LoadHistory, p.CurrentLoadPercent);
            AppendHistory(TemperatureHistory, p.CurrentTemperature);
            AppendHistory(PowerHistory, p.CurrentPowerWatts);
        });

        Result = await _benchmarkEngine.RunCpuStressTestAsync(_testDuration, progress, cancellationToken);
        // Pass or fail depends only on ResultsVerified, not on the score.
        return Result.ResultsVerified;
    }

    private static void AppendHistory(ObservableCollection<double> history, double value)
    {
        history.Add(value);
        // With 180 samples held, the 181st add removes the oldest, so the count settles at 180.
        if (history.Count > MaxHistorySamples) history.RemoveAt(0);
    }
}
