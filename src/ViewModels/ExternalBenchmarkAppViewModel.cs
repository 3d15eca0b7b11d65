/*
 * Backs one external benchmark app card: the chosen executable path and the latest single-core,
 * multi-core and GPU scores, seeded from saved settings at construction. All cards share one run
 * view model. Each card listens to its ScoreUpdated event, keeping only results for its own app,
 * and to its IsRunning changes, which re-evaluate whether the commands can execute. Run commands
 * need the runner to be idle and the chosen file to exist. Choosing a file persists it through the
 * settings service. ExternalRunResultRow is a settable score holder for the shared run section.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;
using Microsoft.Win32;

namespace GallaVia.ViewModels;

/// <summary>
/// User-installed external benchmark app — one of the EXTERNAL TESTS card's runner cards.
/// Shows the chosen EXE path, a "choose EXE" button, and the last run's score (loaded from the
/// saved settings so the card is already populated before any re-run). The three run buttons (CPU
/// Single Core / CPU Multi Core / GPU) and "Run all tests" invoke the shared
/// <see cref="ExternalBenchmarkRunViewModel"/>, which owns runner state, progress and cancellation.
/// </summary>
public class ExternalBenchmarkAppViewModel : GeekbenchDetailsViewModel
{
    private readonly ExternalBenchmarkApp _app;
    private readonly ExternalBenchmarkRunViewModel _runner;
    private readonly IExternalBenchmarkSettingsService _settingsService;
    private string _exePath;
    private double? _singleCoreScore;
    private double? _multiCoreScore;
    private double? _gpuScore;
    private DateTime? _lastRunUtc;

    public ExternalBenchmarkAppViewModel(
        ExternalBenchmarkApp app,
        string displayName,
        ExternalBenchmarkRunViewModel runner,
        IExternalBenchmarkSettingsService settingsService)
    {
        _app = app;
        DisplayName = displayName;
        _runner = runner;
        _settingsService = settingsService;

        // Saved settings supply the path and, when present, the last result, so scores and
        // Geekbench details show before any run.
        var saved = _settingsService.Get(app);
        _exePath = saved.ExePath;
        if (saved.LastResult is { } initial)
        {
            _singleCoreScore = initial.SingleCoreScore;
            _multiCoreScore = initial.MultiCoreScore;
            _gpuScore = initial.GpuScore;
            _lastRunUtc = initial.RecordedAtUtc;
            ApplyGeekbenchDetails(initial);
        }

        // The runner is shared by every card, so each card receives all score updates and filters
        // them by app in the handler.
        _runner.ScoreUpdated += OnRunnerScoreUpdated;
        _runner.PropertyChanged += OnRunnerPropertyChanged;

        ChooseExeCommand = new RelayCommand(ChooseExe);
        // All four run commands use the same CanRun check, so they enable and disable together.
        RunCpuSingleCoreCommand = new AsyncRelayCommand(RunCpuSingleCoreAsync, CanRun);
        RunCpuMultiCoreCommand = new AsyncRelayCommand(RunCpuMultiCoreAsync, CanRun);
        RunGpuCommand = new AsyncRelayCommand(RunGpuAsync, CanRun);
        RunAllTestsCommand = new AsyncRelayCommand(RunAllTestsAsync, CanRun);
    }

    public ExternalBenchmarkApp App => _app;
    public string DisplayName { get; }
    public bool IsGeekbench => _app == ExternalBenchmarkApp.Geekbench7;

    /// <summary>The GPU test is not offered for Cinebench 2024; the saved score, if any, still shows.</summary>
    public bool IsGpuSupported => _app != ExternalBenchmarkApp.Cinebench2024;

    public string ExePath
    {
        get => _exePath;
        private set => SetField(ref _exePath, value);
    }

    public double? SingleCoreScore
    {
        get => _singleCoreScore;
        private set => SetField(ref _singleCoreScore, value);
    }

    public double? MultiCoreScore
    {
        get => _multiCoreScore;
        private set => SetField(ref _multiCoreScore, value);
    }

    public double? GpuScore
    {
        get => _gpuScore;
        private set => SetField(ref _gpuScore, value);
    }

    public DateTime? LastRunUtc
    {
        get => _lastRunUtc;
        private set => SetField(ref _lastRunUtc, value);
    }

    public RelayCommand ChooseExeCommand { get; }
    public AsyncRelayCommand RunCpuSingleCoreCommand { get; }
    public AsyncRelayCommand RunCpuMultiCoreCommand { get; }
    public AsyncRelayCommand RunGpuCommand { get; }
    public AsyncRelayCommand RunAllTestsCommand { get; }

    /// <summary>
    /// File.Exists is checked on each evaluation. The result is re-queried here through
    /// RaiseAllCanExecuteChanged after SetExePath and after IsRunning changes.
    /// </summary>
    private bool CanRun() => !_runner.IsRunning && !string.IsNullOrEmpty(ExePath) && File.Exists(ExePath);

    private void ChooseExe(object? parameter)
    {
        // A cancelled dialog returns null and leaves the current path unchanged.
        var picked = PickExeFile(DisplayName);
        if (picked is null) return;

        // For Geekbench, switch to the console sibling of the picked exe when one is found;
        // otherwise warn (but allow) when the picked file doesn't look like the expected app.
        if (_app == ExternalBenchmarkApp.Geekbench7 && TryFindCliSibling(picked, out var cli))
        {
            picked = cli;
        }
        else if (!LooksLikeExpectedExe(picked, _app))
        {
            var name = Path.GetFileName(picked);
            var proceed = MessageBox.Show(
                $"فایل انتخاب\u200Cشده «{name}» به\u200Cنظر نمی\u200Cرسه اجرایی خود {DisplayName} باشه.\n\nمطمئنی می\u200Cخوای همین فایل رو استفاده کنی؟",
                "بررسی فایل بنچمارک", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (proceed != MessageBoxResult.Yes) return;
        }

        SetExePath(picked);
    }

    private static bool TryFindCliSibling(string pickedPath, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? cliPath) =>
        ExternalBenchmarkService.TryFindGeekbenchCliSibling(pickedPath, out cliPath);

    /// <summary>Rough filename match — Geekbench installs as "Geekbench 7.exe", Cinebench as
    /// "Cinebench.exe"/"Cinebench 2024.exe"/"Cinebench.x64.exe". Warned (but allowed) on mismatch.</summary>
    private static bool LooksLikeExpectedExe(string path, ExternalBenchmarkApp app)
    {
        // For example, "Cinebench.x64.exe" gives "Cinebench.x64", which contains "cinebench", so
        // it passes. Every app other than Geekbench7 is checked against "cinebench".
        var fileName = Path.GetFileNameWithoutExtension(path);

        var expected = app == ExternalBenchmarkApp.Geekbench7 ? "geekbench" : "cinebench";
        return fileName.Contains(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Updates the bound path, persists it for this app, and refreshes command availability. No
    /// name check is done here, so callers other than ChooseExe set the path as given.
    /// </summary>
    public void SetExePath(string path)
    {
        ExePath = path;
        _settingsService.SetExePath(_app, path);
        RaiseAllCanExecuteChanged();
    }

    internal static string? PickExeFile(string title)
    {
        // CheckFileExists makes the dialog refuse names that don't exist. Cancelling returns null.
        var dialog = new OpenFileDialog
        {
            Title = Loc.F("External.PickExe", title),
            Filter = Loc.T("External.ExeFilter"),
            CheckFileExists = true,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Each run forwards this card's app, name, path and test kind to the shared runner. Scores
    /// come back through ScoreUpdated, not through the returned task.
    /// </summary>
    private Task RunCpuSingleCoreAsync() => _runner.RunSingleTestAsync(_app, DisplayName, ExePath, ExternalTestKind.CpuSingleCore);
    private Task RunCpuMultiCoreAsync() => _runner.RunSingleTestAsync(_app, DisplayName, ExePath, ExternalTestKind.CpuMultiCore);
    private Task RunGpuAsync() => _runner.RunSingleTestAsync(_app, DisplayName, ExePath, ExternalTestKind.Gpu);
    private Task RunAllTestsAsync() => _runner.RunAllTestsForAppAsync(_app, DisplayName, ExePath);

    private void OnRunnerScoreUpdated(object? sender, (ExternalBenchmarkApp App, ExternalBenchmarkResult Result) e)
    {
        // Results for other apps are ignored. All three scores are replaced by the result's
        // values, so a score missing from the new result clears the old one.
        if (e.App != _app) return;
        SingleCoreScore = e.Result.SingleCoreScore;
        MultiCoreScore = e.Result.MultiCoreScore;
        GpuScore = e.Result.GpuScore;
        LastRunUtc = e.Result.RecordedAtUtc;
        ApplyGeekbenchDetails(e.Result);
    }

    private void OnRunnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsRunning affects CanRun, so other runner property changes are ignored.
        if (e.PropertyName == nameof(ExternalBenchmarkRunViewModel.IsRunning))
        {
            RaiseAllCanExecuteChanged();
        }
    }

    private void RaiseAllCanExecuteChanged()
    {
        // Called whenever the path or the runner state changes, so every button re-reads its
        // enabled state.
        ChooseExeCommand.RaiseCanExecuteChanged();
        RunCpuSingleCoreCommand.RaiseCanExecuteChanged();
        RunCpuMultiCoreCommand.RaiseCanExecuteChanged();
        RunGpuCommand.RaiseCanExecuteChanged();
        RunAllTestsCommand.RaiseCanExecuteChanged();
    }
}

/// <summary>
/// One progressively-filled row in the shared external-test run section — a <see cref="GeekbenchDetailsViewModel"/>
/// so it carries the same Geekbench breakdown as the app cards.
/// </summary>
public class ExternalRunResultRow : GeekbenchDetailsViewModel
{
    private double? _singleCoreScore;
    private double? _multiCoreScore;
    private double? _gpuScore;

    /// <summary>
    /// App and DisplayName must be set at creation and cannot change. The scores below have public
    /// setters so the run section can fill each one as its test finishes.
    /// </summary>
    public required ExternalBenchmarkApp App { get; init; }
    public required string DisplayName { get; init; }

    public double? SingleCoreScore
    {
        get => _singleCoreScore;
        set => SetField(ref _singleCoreScore, value);
    }

    public double? MultiCoreScore
    {
        get => _multiCoreScore;
        set => SetField(ref _multiCoreScore, value);
    }

    public double? GpuScore
    {
        get => _gpuScore;
        set => SetField(ref _gpuScore, value);
    }
}
