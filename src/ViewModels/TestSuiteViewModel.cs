/*
 * Runs the planned hardware test modules one after another as soon as it is constructed, and saves
 * progress to the session store so a later run can skip finished steps. The constructor builds a
 * view model per module, keeps only the planned ones, restores saved statuses, then starts
 * RunSuiteAsync without awaiting it. RunSuiteAsync records drive health first, then for each
 * unfinished module marks it in progress, awaits it and writes its status, results and scores into
 * the session. A confirmed stop cancels the shared token, after which the hardware services are
 * disposed and Cancelled is raised; a full pass builds the report, clears the store and raises
 * Completed.
 */
using GallaVia.Models;
using GallaVia.Services;
using GallaVia.ViewModels.Modules;
using System.Collections.ObjectModel;

namespace GallaVia.ViewModels;

public class TestSuiteViewModel : ViewModelBase
{
    private readonly SystemSpecs _specs;
    private readonly BenchmarkSession _session;
    private readonly IBenchmarkSessionStore _sessionStore;
    private readonly AudioTestService _audioService;
    private readonly CameraService _cameraService;
    private readonly MicTestService _micService;
    private readonly KeyboardHookService _keyboardHookService;
    /// <summary>
    /// Guards ReleaseHardwareServices so the four services are disposed at most once.
    /// </summary>
    private bool _hardwareReleased;
    private TestModuleViewModelBase? _currentModule;
    private bool _isStopConfirmationVisible;
    private bool _isPeripheralBypassEnabled;

    public event EventHandler<FinalBenchmarkReport>? Completed;
    public event EventHandler? Cancelled;

    /// <summary>
    /// Shared by every module run and cancelled only through ConfirmStopCommand; RunSuiteAsync
    /// reads it after each module to choose between the Cancelled and Completed endings.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly IDriveHealthService _driveHealth = new DriveHealthService();
    private readonly CpuBenchmarkViewModel _cpuVm;
    private readonly GpuBenchmarkViewModel _gpuVm;
    private readonly RamTestViewModel _ramVm;
    private readonly DisplayTestViewModel _displayVm;
    private readonly AudioTestViewModel _audioVm;
    private readonly MicCameraViewModel _micCameraVm;
    private readonly BatteryTestViewModel _batteryVm;
    private readonly InputTestViewModel _inputVm;

    public TestSuiteViewModel(
        SystemSpecs specs,
        IHardwareInfoService hardwareInfo,
        IBenchmarkEngine benchmarkEngine,
        IBatteryService batteryService,
        BenchmarkSession session,
        IBenchmarkSessionStore sessionStore,
        TimeSpan? performanceTestDuration = null)
    {
            _specs = specs;
            _session = session;
            _sessionStore = sessionStore;
            // The suite creates these services and hands them to the module view models, and it
            // disposes them itself in ReleaseHardwareServices.
            _audioService = new AudioTestService();
            _cameraService = new CameraService();
            _micService = new MicTestService();
            _keyboardHookService = new KeyboardHookService();

            // performanceTestDuration goes only to the CPU and GPU modules, passed through
            // unchanged even when null.
            _cpuVm = new CpuBenchmarkViewModel(benchmarkEngine, performanceTestDuration);
            _gpuVm = new GpuBenchmarkViewModel(hardwareInfo, performanceTestDuration);
            _ramVm = new RamTestViewModel(new MemoryTestEngine());
            _displayVm = new DisplayTestViewModel();
            _audioVm = new AudioTestViewModel(_audioService);
            _micCameraVm = new MicCameraViewModel(_cameraService, _micService);
            _batteryVm = new BatteryTestViewModel(batteryService, benchmarkEngine);
            _inputVm = new InputTestViewModel(_keyboardHookService);

            // This array's order is the run order: Modules filters it by the plan but keeps its
            // order, whatever order PlannedModules lists, and duplicates in the plan collapse in
            // the HashSet.
            var available = new[] {
                (TestModule.CpuBenchmark, (TestModuleViewModelBase)_cpuVm),
                (TestModule.GpuBenchmark, (TestModuleViewModelBase)_gpuVm),
                (TestModule.RamTest, (TestModuleViewModelBase)_ramVm),
                (TestModule.Display, (TestModuleViewModelBase)_displayVm),
                (TestModule.Audio, (TestModuleViewModelBase)_audioVm),
                (TestModule.MicCamera, (TestModuleViewModelBase)_micCameraVm),
                (TestModule.Battery, (TestModuleViewModelBase)_batteryVm),
                (TestModule.Input, (TestModuleViewModelBase)_inputVm)
            };
            var planned = new HashSet<TestModule>(session.PlannedModules);
            Modules = new ObservableCollection<TestModuleViewModelBase>(available.Where(m => planned.Contains(m.Item1)).Select(m => m.Item2));

            // Modules finished in a saved run show their saved status, and a missing or
            // unrecognised status string is restored as Failed.
            foreach (var module in Modules)
            {
                var id = TestPlans.StepId(module.Module);
                if (session.CompletedSteps.Contains(id))
                    module.MarkRestored(ParseStepStatus(session.StepStatus.GetValueOrDefault(id)));
            }
            // Counts every saved completed step, including steps whose module is no longer in the
            // plan.
            IsResumed = session.CompletedSteps.Count > 0;

            // RecordCompletedStep saves a non-null PeripheralStatus only when the input module
            // ended Bypassed, so a resumed run turns the bypass back on and skips the camera
            // again.
            _isPeripheralBypassEnabled = session.PeripheralStatus != null;
            if (_isPeripheralBypassEnabled)
                _micCameraVm.BypassCamera();

            // ShowPeripheralBypass is computed from these two modules' Status, so each Status
            // change is passed on as a change of ShowPeripheralBypass for bindings.
            foreach (var peripheral in new TestModuleViewModelBase[] { _inputVm, _micCameraVm })
            {
                peripheral.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(TestModuleViewModelBase.Status))
                        OnPropertyChanged(nameof(ShowPeripheralBypass));
                };
            }

            // Requesting a stop only shows the confirmation, and nothing is cancelled until
            // ConfirmStopCommand runs.
            RequestStopCommand = new RelayCommand(_ => IsStopConfirmationVisible = true);
            DismissStopConfirmationCommand = new RelayCommand(_ => IsStopConfirmationVisible = false);
            ConfirmStopCommand = new RelayCommand(_ =>
            {
                IsStopConfirmationVisible = false;
                // The running module sees the token, and the suite loop checks it once RunAsync
                // returns.
                _cts.Cancel();
            });

            // Started without awaiting, so the end of the run is reported only through the
            // Completed or Cancelled event.
            _ = RunSuiteAsync();
    }

    public ObservableCollection<TestModuleViewModelBase> Modules { get; }

    public TestModuleViewModelBase? CurrentModule
    {
        get => _currentModule;
        private set => SetField(ref _currentModule, value);
    }
    public bool IsResumed { get; }

    public bool IsStopConfirmationVisible
    {
        get => _isStopConfirmationVisible;
        private set => SetField(ref _isStopConfirmationVisible, value);
    }

    /// <summary>
    /// True while either peripheral module is planned and still pending or running.
    /// </summary>
    public bool ShowPeripheralBypass =>
        (Modules.Contains(_inputVm) && _inputVm.Status is ModuleStatus.Pending or ModuleStatus.Running)
        || (Modules.Contains(_micCameraVm) && _micCameraVm.Status is ModuleStatus.Pending or ModuleStatus.Running);

    public bool IsPeripheralBypassEnabled
    {
        get => _isPeripheralBypassEnabled;
        set
        {
            // Only switching the bypass on has an effect, and switching it off just updates the
            // flag. When it is on, the camera part is bypassed and a running input test is ended
            // as bypassed. An input test that has not started yet is skipped when RunSuiteAsync
            // reaches it.
            if (!SetField(ref _isPeripheralBypassEnabled, value) || !value)
                return;

            _micCameraVm.BypassCamera();
            if (ReferenceEquals(CurrentModule, _inputVm) && _inputVm.Status == ModuleStatus.Running)
                _inputVm.BypassByUser();
        }
    }

    public RelayCommand RequestStopCommand { get; }
    public RelayCommand ConfirmStopCommand { get; }
    public RelayCommand DismissStopConfirmationCommand { get; }

    private async Task RunSuiteAsync()
    {
        try
        {
            await ReadDriveHealthAsync();
            foreach (var module in Modules)
            {
                var id = TestPlans.StepId(module.Module);
                // Steps restored from a saved run are not run again.
                if (_session.CompletedSteps.Contains(id)) continue;
                if (ReferenceEquals(module, _inputVm) && IsPeripheralBypassEnabled)
                {
                    // The input test is recorded as Bypassed without ever running, which also
                    // saves the peripheral status for resume.
                    module.MarkBypassedWithoutRunning();
                    RecordCompletedStep(module);
                    continue;
                }
                CurrentModule = module;
                // The step is saved as in progress before it runs, so a crash leaves a record of
                // which step was under way.
                _session.InProgress = id;
                _sessionStore.Save(_session);
                await module.RunAsync(_cts.Token);
                // A cancelled module is not recorded, so a resumed run starts it again.
                if (_cts.IsCancellationRequested) break;
                RecordCompletedStep(module);
            }
        }
        finally { ReleaseHardwareServices(); }
        // The finally block has already disposed the hardware services, whether the loop finished,
        // broke or threw. On cancel the completed steps stay in the store for resume, and only
        // InProgress is cleared.
        if (_cts.IsCancellationRequested) { _session.InProgress = null; _sessionStore.Save(_session); Cancelled?.Invoke(this, EventArgs.Empty); return; }
        var report = BuildPartialReport();
        // The store is cleared only after a full pass, so the next launch starts a fresh session.
        _sessionStore.Clear();
        Completed?.Invoke(this, report);
    }

    private async Task ReadDriveHealthAsync()
    {
        // The drive check is skipped when every planned module is CPU or GPU, and also when no
        // module is planned, because All is true on an empty list.
        if (Modules.All(m => m.Module is TestModule.CpuBenchmark or TestModule.GpuBenchmark))
            return;

        try
        {
            // The check runs on the thread pool, and an empty drive list leaves the session
            // untouched.
            var health = await Task.Run(_driveHealth.Check);
            if (health.Drives.Count == 0) return;
            _session.Results.DriveHealth = health;
            _sessionStore.Save(_session);          // survivable against a crash mid-run
        }
        catch (Exception) { /* advisory only */ }
    }

    private void RecordCompletedStep(TestModuleViewModelBase module)
    {
        var id = TestPlans.StepId(module.Module);
        // The Contains check keeps CompletedSteps free of duplicates when a step is recorded
        // twice.
        if (!_session.CompletedSteps.Contains(id)) _session.CompletedSteps.Add(id);
        // Any status other than Passed or Bypassed is saved as "failed", which ParseStepStatus
        // reads back as Failed.
        _session.StepStatus[id] = module.Status switch {
            ModuleStatus.Passed => "passed",
            ModuleStatus.Bypassed => "bypassed",
            _ => "failed"
        };
        var results = _session.Results;
        bool? passed = StatusToPassed(module.Status);
        switch (module.Module)
        {
            case TestModule.CpuBenchmark: results.CpuResult = _cpuVm.Result; _session.Scores["cpu_multi"] = _cpuVm.Result?.Score; _session.Scores["cpu_single"] = _cpuVm.Result?.SingleCoreScore; break;
            case TestModule.GpuBenchmark: results.GpuResult = _gpuVm.Result; _session.Scores["gpu"] = _gpuVm.Result?.Score; _session.Scores["gpu_sustained"] = _gpuVm.Result?.SustainedScore; break;
            case TestModule.RamTest: results.MemoryResult = _ramVm.Result; _session.Scores["ram_read_mbps"] = _ramVm.Result?.AverageReadThroughputMBps; _session.Scores["ram_write_mbps"] = _ramVm.Result?.AverageWriteThroughputMBps; break;
            case TestModule.Display: results.DisplayResult = _displayVm.Result; results.DisplayPassed = passed; _session.Scores["display"] = _displayVm.Result?.Score; break;
            // Audio has no measured score, so it scores 100 when passed, 0 when failed and null
            // when bypassed or pending.
            case TestModule.Audio: results.AudioPassed = passed; _session.Scores["audio"] = passed is null ? null : passed.Value ? 100 : 0; break;
            case TestModule.MicCamera: results.MicCameraPassed = passed; results.CameraBypassed = _micCameraVm.IsCameraBypassed; _session.Scores["mic_camera"] = passed is null ? null : passed.Value ? 100 : 0; break;
            case TestModule.Battery: results.BatteryResult = _batteryVm.Result; _session.Scores["battery"] = _batteryVm.Result?.Score; _session.Scores["battery_health"] = _batteryVm.Result?.HealthPercent; break;
            case TestModule.Input:
                // A bypassed input test drops its keyboard result and score. It also writes the
                // status text to both the results and the session, and the constructor reads the
                // session copy to re-enable the bypass.
                var bypassed = module.Status == ModuleStatus.Bypassed;
                results.KeyboardResult = bypassed ? null : _inputVm.KeyboardResult;
                results.InputPassed = passed;
                results.PeripheralStatus = bypassed ? "N/A (Bypassed by User)" : null;
                _session.PeripheralStatus = results.PeripheralStatus;
                _session.Scores["keyboard"] = bypassed ? null : _inputVm.KeyboardResult?.Score;
                break;
        }
        // InProgress is cleared and the session saved after every recorded step.
        _session.InProgress = null;
        _sessionStore.Save(_session);
    }

    /// <summary>
    /// Builds the report from whatever the session holds so far, so modules not yet run contribute
    /// their unset results. The overall score is computed last because the scoring reads the filled
    /// report.
    /// </summary>
    public FinalBenchmarkReport BuildPartialReport()
    {
        var r = _session.Results;
        var report = new FinalBenchmarkReport
        {
            Specs = _specs,
            CpuResult = r.CpuResult,
            GpuResult = r.GpuResult,
            MemoryResult = r.MemoryResult,
            BatteryResult = r.BatteryResult,
            DisplayResult = r.DisplayResult,
            KeyboardResult = r.KeyboardResult,
            DisplayPassed = r.DisplayPassed,
            AudioPassed = r.AudioPassed,
            MicCameraPassed = r.MicCameraPassed,
            CameraBypassed = r.CameraBypassed,
            InputPassed = r.InputPassed,
            DriveHealth = r.DriveHealth,
            PeripheralStatus = r.PeripheralStatus,
            CompletedAtUtc = DateTime.UtcNow
        };
        report.OverallScore = BenchmarkScoring.CalculateOverallScore(report);
        return report;
    }

    public bool HasCompletedSteps => _session.CompletedSteps.Count > 0;

    /// <summary>
    /// This reverses the strings written in RecordCompletedStep, and null or unknown input maps to
    /// Failed.
    /// </summary>
    private static ModuleStatus ParseStepStatus(string? status) =>
        status switch { "passed" => ModuleStatus.Passed, "bypassed" => ModuleStatus.Bypassed, _ => ModuleStatus.Failed };

    private void ReleaseHardwareServices()
    {
        if (_hardwareReleased) return;
        _hardwareReleased = true;
        // Each dispose is wrapped on its own, so one service throwing does not stop the others
        // being released.
        DisposeSafely(_keyboardHookService, nameof(KeyboardHookService));
        DisposeSafely(_cameraService, nameof(CameraService));
        DisposeSafely(_micService, nameof(MicTestService));
        DisposeSafely(_audioService, nameof(AudioTestService));
    }

    private static void DisposeSafely(IDisposable service, string name)
    {
        try { service.Dispose(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Pending and Bypassed give no verdict (null), Passed gives true, and every other status,
    /// including Running, counts as false.
    /// </summary>
    private static bool? StatusToPassed(ModuleStatus status) => status switch
    {
        ModuleStatus.Pending or ModuleStatus.Bypassed => null,
        ModuleStatus.Passed => true,
        _ => false
    };
}
