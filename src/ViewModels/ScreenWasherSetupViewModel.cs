/*
 * Gathers the monitor, duration, starting pattern and auto-cycle choice for a fullscreen colour
 * wash, and gates the start on the user's explicit acknowledgement. Start and cancel are raised as
 * events for the owner to act on; the owner can then call ToOptions to copy the current
 * selections, using the chosen monitor's Index, into a runner options object. Changing the
 * acknowledgement re-evaluates the start command, and changing the duration refreshes its summary
 * text.
 */
using GallaVia.Helpers;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.ViewModels;

/// <summary>
/// Collects screen-washer options before fullscreen takeover: monitor, duration, pattern, and
/// an explicit acknowledgement that the display will temporarily go fullscreen during the wash.
/// </summary>
public class ScreenWasherSetupViewModel : ViewModelBase
{
    private ScreenWasherDuration _duration;
    private ScreenWasherPattern _startPattern;
    private bool _isRiskAcknowledged;
    private DisplayMonitor _selectedMonitor;

    /// <summary>
    /// Initializes the setup screen with the detected monitors.
    /// </summary>
    public ScreenWasherSetupViewModel(IReadOnlyList<DisplayMonitor> monitors, int defaultMonitorIndex)
    {
        Monitors = monitors;
        // The default index is clamped into range: with three monitors, 5 selects index 2 and -1
        // selects index 0. The list must not be empty, because Math.Clamp throws when its maximum,
        // here -1, is below its minimum.
        _selectedMonitor = monitors[Math.Clamp(defaultMonitorIndex, 0, monitors.Count - 1)];

        // Enabled only while CanStart holds, which is re-queried when the acknowledgement changes.
        StartCommand = new RelayCommand(
            _ => StartRequested?.Invoke(this, EventArgs.Empty),
            _ => CanStart);
        CancelCommand = new RelayCommand(
            _ => CancelRequested?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>Raised when fullscreen takeover should proceed.</summary>
    public event EventHandler? StartRequested;

    /// <summary>Raised when the user cancels before starting.</summary>
    public event EventHandler? CancelRequested;

    /// <summary>Physical displays the user can send the color fill to.</summary>
    public IReadOnlyList<DisplayMonitor> Monitors { get; }

    /// <summary>True on multi-monitor PCs, where the monitor picker is shown.</summary>
    public bool HasMultipleMonitors => Monitors.Count > 1;

    /// <summary>Display that receives the fullscreen wash.</summary>
    public DisplayMonitor SelectedMonitor
    {
        get => _selectedMonitor;
        set => SetField(ref _selectedMonitor, value);
    }

    /// <summary>Selected cleaning-cycle duration.</summary>
    public ScreenWasherDuration Duration
    {
        get => _duration;
        set
        {
            // When SetField reports no change, the dependent summary notification is skipped.
            if (!SetField(ref _duration, value)) return;
            // DurationSummary is computed from Duration, so bindings need this explicit notice;
            // any duration other than the three named ones maps to the manual summary.
            OnPropertyChanged(nameof(DurationSummary));
        }
    }

    /// <summary>Starting color (wiper static or strobe).</summary>
    public ScreenWasherPattern StartPattern
    {
        get => _startPattern;
        set => SetField(ref _startPattern, value);
    }

    /// <summary>After the static wiper phase, continue through all strobe colors before finishing.</summary>
    public bool AutoCycle
    {
        get => _autoCycle;
        set => SetField(ref _autoCycle, value);
    }

    /// <summary>
    /// Auto-cycle starts on, whereas duration and start pattern start at their enums' default
    /// values.
    /// </summary>
    private bool _autoCycle = true;

    /// <summary>User confirmed they understand the fullscreen takeover.</summary>
    public bool IsRiskAcknowledged
    {
        get => _isRiskAcknowledged;
        set
        {
            if (!SetField(ref _isRiskAcknowledged, value)) return;
            OnPropertyChanged(nameof(CanStart));
            // Both CanStart and the start command's enabled state depend on this flag, so the
            // property notice and a command requery are each needed for the button to follow the
            // checkbox.
            StartCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>True when the user may start the wash.</summary>
    public bool CanStart => IsRiskAcknowledged;

    /// <summary>Localized duration line for the summary header.</summary>
    public string DurationSummary => Duration switch
    {
        ScreenWasherDuration.QuickClean => Loc.T("Washer.Summary.Quick"),
        ScreenWasherDuration.Standard => Loc.T("Washer.Summary.Standard"),
        ScreenWasherDuration.DeepCycle => Loc.T("Washer.Summary.Deep"),
        _ => Loc.T("Washer.Summary.Manual"),
    };

    /// <summary>Command that begins fullscreen takeover after acknowledgment.</summary>
    public RelayCommand StartCommand { get; }

    /// <summary>Command that returns to the dashboard without taking over the screen.</summary>
    public RelayCommand CancelCommand { get; }

    /// <summary>Builds runner options from the current setup selections.</summary>
    public ScreenWasherOptions ToOptions() => new()
    {
        Duration = Duration,
        MonitorIndex = SelectedMonitor.Index,
        StartPattern = StartPattern,
        AutoCycle = AutoCycle,
    };
}
