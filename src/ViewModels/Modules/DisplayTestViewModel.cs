/*
 * Runs the fullscreen display check as a manual state machine: a dark intro screen, a five-color
 * sweep, a dead-pixel screen, a refresh-rate screen and a defect checklist, each advanced by
 * NextCommand. Advance updates the intro flag, _stepIndex and Phase, then RaiseStepChanged
 * refreshes the computed color, label and step flags the view binds to. Entering the refresh-rate
 * phase hooks CompositionTarget.Rendering to move the UFO and average per-frame rates, and leaving
 * it unhooks the handler. The test ends when Exit or Finish completes CompletionSource, with
 * Finish turning ticked checklist boxes into issues.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.ViewModels.Modules;

/// <summary>
/// Goes fullscreen through a sequence of solid-color screens — red, green, blue,
/// white, black (dead-pixel / burn-in / brightness test) — then a racing-UFO
/// refresh-rate test, then a manual checklist. Since Windows can't detect display
/// defects programmatically, the final checklist relies on the user's own sign-off.
/// </summary>
public class DisplayTestViewModel : TestModuleViewModelBase
{
    /// <summary>
    /// Indexed by _stepIndex in step with SweepLabels, so both arrays must keep the same order and
    /// length.
    /// </summary>
    private static readonly Brush[] SweepColors =
    {
        Brushes.Red, Brushes.Lime, Brushes.Blue, Brushes.White, Brushes.Black,
    };

    private static readonly string[] SweepLabels =
    {
        "Color.Red", "Color.Green", "Color.Blue", "Color.White", "Color.Black",
    };

    /// <summary>Width of the track the UFO races across.</summary>
    public const double UfoTrackWidth = 1000;

    /// <summary>
    /// At 900 px/s, one crossing of the 1000-wide track takes about 1.1 seconds.
    /// </summary>
    private const double UfoSpeedPxPerSecond = 900;

    /// <summary>Rolling window of recent per-frame FPS samples, large enough that
    /// one glitched frame can't swing the displayed number.</summary>
    private const int RefreshRateSampleWindow = 30;

    /// <summary>
    /// Frozen so the shared static brush is read-only and usable from any thread.
    /// </summary>
    private static readonly SolidColorBrush IntroBackground = FreezeBrush(Color.FromRgb(0x12, 0x12, 0x12));

    /// <summary>
    /// Position within the color sweep, from 0 to 4.
    /// </summary>
    private int _stepIndex;
    private DisplayTestPhase _phase;
    private DisplayTestResult? _result;
    private bool _hasDeadPixels;
    private bool _hasGhosting;
    private bool _hasBrightnessIssue;
    private bool _hasBurnIn;
    private bool _hasScreenBleed;
    private bool _hasRefreshRateIssue;

    // The introduction intentionally stays on a neutral dark screen for a
    // moment before any bright test color is shown.
    private bool _isIntroStep = true;

    private bool _ufoAnimationActive;
    private readonly Stopwatch _ufoStopwatch = new();
    private long _lastUfoFrameTicks;
    private double _ufoPositionX;
    /// <summary>
    /// +1 while moving right and -1 while moving left; flipped at each end of the track.
    /// </summary>
    private double _ufoDirection = 1;
    private readonly Queue<double> _recentFrameRates = new();
    private double _measuredRefreshRateHz;

    public DisplayTestViewModel()
        : base(TestModule.Display, "Display Check", "Fullscreen color sweep, dead-pixel scan, refresh-rate check, and a defect checklist")
    {
        NextCommand = new RelayCommand(_ => Advance());
        ExitCommand = new RelayCommand(_ => Exit());
        FinishCommand = new RelayCommand(_ => Finish());
    }

    public bool IsIntroStep { get => _isIntroStep; private set => SetField(ref _isIntroStep, value); }

    public DisplayTestPhase Phase
    {
        get => _phase;
        private set
        {
            var previous = _phase;
            if (!SetField(ref _phase, value)) return;
            // Starting and stopping the UFO here ties the Rendering subscription to the phase
            // itself, so any path into or out of RefreshRate handles it.
            if (value == DisplayTestPhase.RefreshRate) StartUfoAnimation();
            else if (previous == DisplayTestPhase.RefreshRate) StopUfoAnimation();
        }
    }

    /// <summary>
    /// The intro shows a dark gray before any bright color; every phase other than the sweep uses
    /// black.
    /// </summary>
    public Brush CurrentColor => IsIntroStep ? IntroBackground : Phase switch
    {
        DisplayTestPhase.ColorSweep => SweepColors[_stepIndex],
        _ => Brushes.Black,
    };

    public string CurrentLabel => Phase switch
    {
        DisplayTestPhase.ColorSweep => Loc.T(SweepLabels[_stepIndex]),
        DisplayTestPhase.DeadPixelScan => Loc.T("Display.Label.DeadPixel"),
        DisplayTestPhase.RefreshRate => Loc.T("Display.Label.Refresh"),
        DisplayTestPhase.Checklist => Loc.T("Display.Label.Checklist"),
        _ => string.Empty,
    };

    /// <summary>
    /// Both sweep and dead-pixel flags stay false during the intro, so the intro screen shows
    /// neither step.
    /// </summary>
    public bool IsColorSweepStep => !IsIntroStep && Phase == DisplayTestPhase.ColorSweep;

    public bool IsDeadPixelStep => !IsIntroStep && Phase == DisplayTestPhase.DeadPixelScan;

    public bool IsRefreshRateStep => Phase == DisplayTestPhase.RefreshRate;

    public bool IsChecklistStep => Phase == DisplayTestPhase.Checklist;

    public double UfoPositionX { get => _ufoPositionX; private set => SetField(ref _ufoPositionX, value); }

    /// <summary>Live readout of how fast the UFO is actually being rendered — an
    /// indirect measure of display refresh rate.</summary>
    public double MeasuredRefreshRateHz { get => _measuredRefreshRateHz; private set => SetField(ref _measuredRefreshRateHz, value); }

    public bool HasDeadPixels { get => _hasDeadPixels; set => SetField(ref _hasDeadPixels, value); }

    public bool HasGhosting { get => _hasGhosting; set => SetField(ref _hasGhosting, value); }

    public bool HasBrightnessIssue { get => _hasBrightnessIssue; set => SetField(ref _hasBrightnessIssue, value); }

    public bool HasBurnIn { get => _hasBurnIn; set => SetField(ref _hasBurnIn, value); }

    public bool HasScreenBleed { get => _hasScreenBleed; set => SetField(ref _hasScreenBleed, value); }

    public bool HasRefreshRateIssue { get => _hasRefreshRateIssue; set => SetField(ref _hasRefreshRateIssue, value); }

    public DisplayTestResult? Result { get => _result; private set => SetField(ref _result, value); }

    public RelayCommand NextCommand { get; }

    public RelayCommand ExitCommand { get; }

    public RelayCommand FinishCommand { get; }

    /// <summary>The display test advances itself between screens rather than via
    /// the queue's single inline Pass/Fail bar.</summary>
    protected override async Task<bool> ExecuteAsync(CancellationToken cancellationToken)
    {
        // Raised once at the start so the view reads the intro state before the first Next.
        RegisterCancellation(cancellationToken);
        RaiseStepChanged();
        var result = await CompletionSource.Task;
        // Unhooks the Rendering handler if the test ends while the UFO is still running.
        StopUfoAnimation();
        return result;
    }

    private void Advance()
    {
        if (IsIntroStep)
        {
            // The first Next only leaves the intro, without moving _stepIndex or Phase.
            IsIntroStep = false;
            RaiseStepChanged();
            return;
        }

        switch (Phase)
        {
            case DisplayTestPhase.ColorSweep:
                // Example: at index 4 (black), the next press switches to the dead-pixel scan
                // instead of indexing past the array.
                if (_stepIndex < SweepColors.Length - 1) _stepIndex++;
                else Phase = DisplayTestPhase.DeadPixelScan;
                break;
            case DisplayTestPhase.DeadPixelScan:
                Phase = DisplayTestPhase.RefreshRate;
                break;
            case DisplayTestPhase.RefreshRate:
                Phase = DisplayTestPhase.Checklist;
                break;
            case DisplayTestPhase.Checklist:
                // Finished via FinishCommand on this step, not NextCommand.
                return;
        }

        // Changes to _stepIndex raise nothing on their own, so the computed color, label and step
        // flags are refreshed here.
        RaiseStepChanged();
    }

    /// <summary>
    /// Ends the test as failed; TrySetResult does nothing if Finish has already completed it.
    /// </summary>
    private void Exit() => CompletionSource.TrySetResult(false);

    private void Finish()
    {
        var issues = new List<string>();
        if (HasDeadPixels) issues.Add(Loc.T("Display.Issue.DeadPixels"));
        if (HasGhosting) issues.Add(Loc.T("Display.Issue.Ghosting"));
        if (HasBrightnessIssue) issues.Add(Loc.T("Display.Issue.Brightness"));
        if (HasBurnIn) issues.Add(Loc.T("Display.Issue.BurnIn"));
        if (HasScreenBleed) issues.Add(Loc.T("Display.Issue.Bleed"));
        if (HasRefreshRateIssue) issues.Add(Loc.T("Display.Issue.Refresh"));

        Result = new DisplayTestResult { Issues = issues };
        // Passes only when no box is ticked; a single ticked box fails the display.
        CompletionSource.TrySetResult(issues.Count == 0);
    }

    /// <summary>
    /// Drives the racing UFO off per-frame wall-clock math rather than a WPF
    /// animation or a fixed per-frame step, so its apparent speed stays constant
    /// regardless of the display's actual refresh rate — and the same loop doubles
    /// as an indirect refresh-rate reading (see <see cref="MeasuredRefreshRateHz"/>).
    /// </summary>
    private void StartUfoAnimation()
    {
        // Guards against a second Rendering subscription.
        if (_ufoAnimationActive) return;
        _ufoAnimationActive = true;
        _recentFrameRates.Clear();
        _ufoStopwatch.Restart();
        // Baseline tick, so the first frame measures the time since the animation started.
        _lastUfoFrameTicks = _ufoStopwatch.ElapsedTicks;
        CompositionTarget.Rendering += OnUfoRendering;
    }

    private void StopUfoAnimation()
    {
        if (!_ufoAnimationActive) return;
        _ufoAnimationActive = false;
        CompositionTarget.Rendering -= OnUfoRendering;
    }

    private void OnUfoRendering(object? sender, EventArgs e)
    {
        var now = _ufoStopwatch.ElapsedTicks;
        // The tick difference divided by Stopwatch.Frequency gives seconds; since UfoTrackWidth is
        // 1000, multiplying by it yields milliseconds.
        var elapsedMilliseconds = (now - _lastUfoFrameTicks) * UfoTrackWidth / Stopwatch.Frequency;
        _lastUfoFrameTicks = now;
        // A zero or negative interval is skipped, which also keeps the rate calculation below from
        // dividing by zero.
        if (elapsedMilliseconds <= 0) return;

        // Example: a 60 Hz frame lasts about 16.7 ms, moving the UFO 900 × 0.0167 ≈ 15 px.
        var next = UfoPositionX + (_ufoDirection * UfoSpeedPxPerSecond * (elapsedMilliseconds / UfoTrackWidth));
        // Clamps at either end and reverses, so the UFO bounces between 0 and the track width.
        if (next >= UfoTrackWidth)
        {
            next = UfoTrackWidth;
            _ufoDirection = -1;
        }
        else if (next <= 0)
        {
            next = 0;
            _ufoDirection = 1;
        }
        UfoPositionX = next;

        // 1000 divided by the frame time in ms is that frame's rate, about 60 for 16.7 ms;
        // averaging the last 30 keeps a single slow frame from swinging the reading.
        _recentFrameRates.Enqueue(UfoTrackWidth / elapsedMilliseconds);
        if (_recentFrameRates.Count > RefreshRateSampleWindow) _recentFrameRates.Dequeue();
        MeasuredRefreshRateHz = _recentFrameRates.Average();
    }

    private void RaiseStepChanged()
    {
        OnPropertyChanged(nameof(CurrentColor));
        OnPropertyChanged(nameof(CurrentLabel));
        OnPropertyChanged(nameof(IsColorSweepStep));
        OnPropertyChanged(nameof(IsDeadPixelStep));
        OnPropertyChanged(nameof(IsRefreshRateStep));
        OnPropertyChanged(nameof(IsChecklistStep));
    }

    private static SolidColorBrush FreezeBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
