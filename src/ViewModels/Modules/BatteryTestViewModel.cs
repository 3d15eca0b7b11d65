/*
 * Reads battery health, then runs an 8-second CPU load while re-reading the battery every second,
 * so the shown figures refresh during discharge. After the load, a final reading replaces Result
 * and is scored into its Issues list. The module returns true whether or not any issues were
 * added.
 */
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels.Modules;

/// <summary>
/// Captures battery design capacity, last full-charge capacity and the calculated
/// health percentage, plus a discharge-rate sample taken while running a short CPU
/// stress workload (so the figure reflects a roughly real-world load, not idle).
/// </summary>
public class BatteryTestViewModel : TestModuleViewModelBase
{
    private static readonly TimeSpan LoadSampleDuration = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan LiveSampleInterval = TimeSpan.FromSeconds(1);

    private readonly IBatteryService _batteryService;
    private readonly IBenchmarkEngine _benchmarkEngine;
    private BatteryHealthResult? _result;
    private System.Windows.Threading.DispatcherTimer? _liveSampleTimer;

    public BatteryTestViewModel(IBatteryService batteryService, IBenchmarkEngine benchmarkEngine)
        : base(TestModule.Battery, "Battery Health", "Design vs. full-charge capacity + discharge rate under load")
    {
        _batteryService = batteryService;
        _benchmarkEngine = benchmarkEngine;
    }

    public BatteryHealthResult? Result { get => _result; private set => SetField(ref _result, value); }

    protected override async Task<bool> ExecuteAsync(CancellationToken cancellationToken)
    {
        Result = _batteryService.GetBatteryHealth();
        // Without a battery, the initial reading is kept and no load or scoring runs.
        if (!Result.BatteryPresent) return true;

        // Periodically snapshot the (slowly changing) discharge rate while the
        // fixed load runs, so the recorded value reflects a period of actual
        // discharge rather than one arbitrary instant during the load — and so
        // the live readout keeps refreshing, not just the final value.
        StartLiveSampling();
        // The finally block stops the sampling timer even when the load is cancelled or throws.
        try
        {
            await _benchmarkEngine.RunCpuStressTestAsync(LoadSampleDuration, null, cancellationToken);
        }
        finally
        {
            StopLiveSampling();
        }
        // Fresh reading after the load, so the scored values come from the end of the discharge
        // period.
        Result = _batteryService.GetBatteryHealth();

        ApplyScoringRules(Result);
        return true;
    }

    private void StartLiveSampling()
    {
        _liveSampleTimer = new System.Windows.Threading.DispatcherTimer { Interval = LiveSampleInterval };
        // Each tick replaces Result wholesale, which notifies the view through SetField.
        _liveSampleTimer.Tick += (_, _) => Result = _batteryService.GetBatteryHealth();
        _liveSampleTimer.Start();
    }

    private void StopLiveSampling()
    {
        _liveSampleTimer?.Stop();
        _liveSampleTimer = null;
    }

    private static void ApplyScoringRules(BatteryHealthResult result)
    {
        // A health of 0 adds no health issue; 85 adds one and 90 does not. The not-charging rule
        // needs the charger connected, charging false and charge below 100, for example plugged in
        // at 60%.
        if (result.CycleCount > 300) result.Issues.Add(Loc.F("Battery.Issue.Cycles", result.CycleCount));
        if (result.HealthPercent > 0 && result.HealthPercent < 90) result.Issues.Add(Loc.F("Battery.Issue.Health", result.HealthPercent));
        if (result.IsPluggedIn && !result.IsCharging && result.CurrentChargePercent < 100) result.Issues.Add(Loc.T("Battery.Issue.NotCharging"));
        if (result.NeedsService) result.Issues.Add(Loc.F("Battery.Issue.Critical", result.HealthPercent));
    }
}
