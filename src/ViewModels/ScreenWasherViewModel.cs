/*
 * Drives the fullscreen display test from a frame clock supplied by its host. Each Tick adds the
 * elapsed time, checks the optional deadline, rotates patterns under Auto-Cycle, then advances
 * only the active pattern's phase counter. Flags and brushes derived from the current pattern tell
 * the view which surface to show. Every dependent property's change notification is raised by
 * hand. Any manual pattern or slide command suspends Auto-Cycle for the rest of the instance. Stop
 * can come from the deadline or from the user; it acts once and raises StopRequested, and after
 * that Tick does nothing.
 */
using System.Windows.Media;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.ViewModels;

/// <summary>Central panel of the Screen Washer: the fullscreen test surface plus its HUD.</summary>
public class ScreenWasherViewModel : ViewModelBase
{
    /// <summary>
    /// Null means an open-ended run; the HUD then shows elapsed time and progress stays at 0.
    /// </summary>
    private readonly TimeSpan? _totalDuration;
    private readonly bool _autoCycle;
    /// <summary>
    /// After construction it always lies within MinimumSafeColorHoldMs..MaximumColorHoldMs.
    /// </summary>
    private readonly int _colorHoldMs;

    /// <summary>Lower bound for how long each colour is held in the colour cycle.</summary>
    public const int MinimumSafeColorHoldMs = 100;
    /// <summary>
    /// Upper clamp for the colour hold: a requested 1000 ms becomes 400.
    /// </summary>
    private const int MaximumColorHoldMs = 400;
    /// <summary>
    /// Seconds a pattern stays up before Auto-Cycle moves to the next entry in CycleOrder.
    /// </summary>
    private const double AutoCycleSecondsPerPattern = 30;
    private const double NoiseColorFlipSeconds = 2;
    private const double GradientSweepSecondsPerPass = 4;

    /// <summary>Fixed primaries plus white and black.</summary>
    private static readonly SolidColorBrush[] CycleBrushes =
    [
        Freeze(Color.FromRgb(255, 0, 0)),
        Freeze(Color.FromRgb(0, 255, 0)),
        Freeze(Color.FromRgb(0, 0, 255)),
        Freeze(Color.FromRgb(255, 255, 255)),
        Freeze(Color.FromRgb(0, 0, 0))
    ];

    /// <summary>Uniformity references: shades of gray, then the same primaries as a solid field.</summary>
    private static readonly (string LabelKey, SolidColorBrush Brush)[] Slides =
    [
        ("Washer.Slide.Gray5", Freeze(Color.FromRgb(13, 13, 13))),
        ("Washer.Slide.Gray10", Freeze(Color.FromRgb(26, 26, 26))),
        ("Washer.Slide.Gray20", Freeze(Color.FromRgb(51, 51, 51))),
        ("Washer.Slide.Gray50", Freeze(Color.FromRgb(128, 128, 128))),
        ("Color.Red", Freeze(Color.FromRgb(255, 0, 0))),
        ("Color.Green", Freeze(Color.FromRgb(0, 255, 0))),
        ("Color.Blue", Freeze(Color.FromRgb(0, 0, 255))),
        ("Color.White", Freeze(Color.FromRgb(255, 255, 255))),
        ("Color.Black", Freeze(Color.FromRgb(0, 0, 0)))
    ];

    /// <summary>The order Auto-Cycle works through. Uniformity slides are excluded: they are reference screens, not tests.</summary>
    private static readonly ScreenWasherPattern[] CycleOrder =
    [
        ScreenWasherPattern.Noise,
        ScreenWasherPattern.ColorCycle,
        ScreenWasherPattern.GradientSweep
    ];

    private ScreenWasherPattern _pattern;
    private double _elapsedSeconds;
    /// <summary>
    /// Time spent on the current pattern, compared against AutoCycleSecondsPerPattern. Every
    /// Auto-Cycle step and every manual selection resets it.
    /// </summary>
    private double _patternElapsedSeconds;
    /// <summary>
    /// The three phase counters advance only while their own pattern is active, and a switch does
    /// not reset them, so returning to a pattern resumes its phase where it stopped.
    /// </summary>
    private double _colorPhaseSeconds;
    private double _noiseFlipSeconds;
    private double _gradientPhaseSeconds;
    /// <summary>
    /// Starts at -1 so that the very first tick, at whole second 0, already pushes the timer text
    /// and the progress.
    /// </summary>
    private int _lastNotifiedSecond = -1;

    /// <summary>
    /// Position in CycleOrder that Auto-Cycle steps forward from.
    /// </summary>
    private int _cycleIndex;
    private int _slideIndex;
    private bool _useColorNoise;
    private bool _isFinished;
    private int _cycleIndexForColor;
    private double _gradientOffsetRatio;
    private bool _isGradientVertical;
    /// <summary>
    /// Set by any manual selection; nothing in this class sets it back to false.
    /// </summary>
    private bool _autoCycleSuspended;
    private bool _areControlsVisible = true;

    public ScreenWasherViewModel(ScreenWasherOptions options)
    {
        _totalDuration = ScreenWasherOptions.ToTimeSpan(options.Duration);
        _autoCycle = options.AutoCycle;
        // Example: a requested 50 ms becomes 100, while 250 ms is kept as it is.
        _colorHoldMs = Math.Clamp(options.ColorHoldMs, MinimumSafeColorHoldMs, MaximumColorHoldMs);
        _pattern = options.StartPattern;
        // UniformitySlides is not in CycleOrder, so IndexOf returns -1, which is clamped to 0.
        // When a run starts on slides with Auto-Cycle on, the first rotation after 30 s lands on
        // ColorCycle.
        _cycleIndex = Math.Max(0, Array.IndexOf(CycleOrder, options.StartPattern));

        StopCommand = new RelayCommand(_ => Stop());
        SelectNoiseCommand = new RelayCommand(_ => SetPattern(ScreenWasherPattern.Noise));
        SelectColorCycleCommand = new RelayCommand(_ => SetPattern(ScreenWasherPattern.ColorCycle));
        SelectGradientCommand = new RelayCommand(_ => SetPattern(ScreenWasherPattern.GradientSweep));
        SelectSlidesCommand = new RelayCommand(_ => SetPattern(ScreenWasherPattern.UniformitySlides));
        NextSlideCommand = new RelayCommand(_ => StepSlide(1));
        PreviousSlideCommand = new RelayCommand(_ => StepSlide(-1));
    }

    /// <summary>Asked for when the run should stop, whether timed out or closed by the user.</summary>
    public event EventHandler? StopRequested;

    #region Bindable state

    public ScreenWasherPattern Pattern
    {
        get => _pattern;
        private set
        {
            // The derived flags and the label are re-announced only when SetField reports a
            // change, because they have no backing fields of their own.
            if (!SetField(ref _pattern, value))
                return;
            OnPropertyChanged(nameof(IsNoise));
            OnPropertyChanged(nameof(IsColorCycle));
            OnPropertyChanged(nameof(IsGradientSweep));
            OnPropertyChanged(nameof(IsGradientSweepHorizontal));
            OnPropertyChanged(nameof(IsGradientSweepVertical));
            OnPropertyChanged(nameof(IsUniformitySlides));
            OnPropertyChanged(nameof(IsFlashingPattern));
            OnPropertyChanged(nameof(PatternLabel));
        }
    }

    public bool IsNoise => Pattern == ScreenWasherPattern.Noise;

    public bool IsColorCycle => Pattern == ScreenWasherPattern.ColorCycle;

    public bool IsGradientSweep => Pattern == ScreenWasherPattern.GradientSweep;

    public bool IsUniformitySlides => Pattern == ScreenWasherPattern.UniformitySlides;

    /// <summary>True while the surface flashes: noise and colour cycling.</summary>
    /// <remarks>
    /// The gradient sweep and the uniformity slides are excluded.
    /// </remarks>
    public bool IsFlashingPattern => Pattern is ScreenWasherPattern.Noise or ScreenWasherPattern.ColorCycle;

    /// <summary>
    /// Any pattern not listed, including UniformitySlides, gets the slides label.
    /// </summary>
    public string PatternLabel => Pattern switch
    {
        ScreenWasherPattern.Noise => Loc.T("Washer.Pattern.Noise"),
        ScreenWasherPattern.ColorCycle => Loc.T("Washer.Pattern.ColorCycle"),
        ScreenWasherPattern.GradientSweep => Loc.T("Washer.Pattern.Gradient"),
        _ => Loc.T("Washer.Pattern.Slides")
    };

    /// <summary>Grayscale versus RGB noise, toggled every <see cref="NoiseColorFlipSeconds"/>.</summary>
    public bool UseColorNoise
    {
        get => _useColorNoise;
        private set => SetField(ref _useColorNoise, value);
    }

    /// <summary>
    /// Indexes the shared frozen brushes. Tick announces the change whenever the index advances.
    /// </summary>
    public Brush CurrentCycleBrush => CycleBrushes[_cycleIndexForColor];

    /// <summary>0-to-1 sweep position along the current gradient axis.</summary>
    public double GradientOffsetRatio
    {
        get => _gradientOffsetRatio;
        private set => SetField(ref _gradientOffsetRatio, value);
    }

    /// <summary>Alternates between the two axes every gradient pass.</summary>
    public bool IsGradientVertical
    {
        get => _isGradientVertical;
        private set
        {
            if (!SetField(ref _isGradientVertical, value))
                return;
            OnPropertyChanged(nameof(IsGradientSweepHorizontal));
            OnPropertyChanged(nameof(IsGradientSweepVertical));
        }
    }

    // Separate flags for the horizontal and the vertical gradient view; only their visibility changes.
    public bool IsGradientSweepHorizontal => IsGradientSweep && !IsGradientVertical;

    public bool IsGradientSweepVertical => IsGradientSweep && IsGradientVertical;

    public Brush CurrentSlideBrush => Slides[_slideIndex].Brush;

    /// <summary>
    /// Example: on the first slide it formats the Gray5 label with 1 and 9.
    /// </summary>
    public string CurrentSlideLabel => Loc.F("Washer.SlideCounter", Loc.T(Slides[_slideIndex].LabelKey), _slideIndex + 1, Slides.Length);

    /// <summary>Countdown when the run has a duration, elapsed time otherwise.</summary>
    public string TimeRemainingText
    {
        get
        {
            // Whole hours stay in the minutes, so 65 minutes reads "65:00".
            static string Clock(double seconds) => $"{(int)(seconds / 60)}:{(int)(seconds % 60):00}";
            if (_totalDuration is not { } total)
                return Loc.F("Washer.Elapsed", Clock(_elapsedSeconds));
            // Clamped at 0 so the tick that crosses the deadline never shows a negative time. With
            // 300 s total and 204.5 s elapsed, 95.5 s formats as "1:35".
            var remaining = Math.Max(0, total.TotalSeconds - _elapsedSeconds);
            return Loc.F("Washer.Left", Clock(remaining));
        }
    }

    /// <summary>0 to 100. Stays 0 for open-ended runs.</summary>
    public double ProgressPercent => _totalDuration is { } total ? Math.Clamp(_elapsedSeconds / total.TotalSeconds * 100, 0, 100) : 0;

    public bool AreControlsVisible
    {
        get => _areControlsVisible;
        // Publicly settable, unlike the rest of the state; nothing in this class changes it.
        set => SetField(ref _areControlsVisible, value);
    }
    #endregion

    #region Commands

    public RelayCommand StopCommand { get; }
    public RelayCommand SelectNoiseCommand { get; }
    public RelayCommand SelectColorCycleCommand { get; }
    public RelayCommand SelectGradientCommand { get; }
    public RelayCommand SelectSlidesCommand { get; }
    public RelayCommand NextSlideCommand { get; }
    public RelayCommand PreviousSlideCommand { get; }
    #endregion

    /// <summary>
    /// Advances the animation by <paramref name="deltaMs"/>. Returns whether the surface needs a redraw.
    /// </summary>
    public bool Tick(double deltaMs)
    {
        // After Stop, or on a zero or negative delta, nothing advances and no redraw is requested.
        if (_isFinished || deltaMs <= 0)
            return false;

        // Every counter below is kept in seconds; only the colour hold is compared in
        // milliseconds.
        var deltaSeconds = deltaMs / 1000;
        _elapsedSeconds += deltaSeconds;
        _patternElapsedSeconds += deltaSeconds;

        // The progress bar would otherwise raise PropertyChanged on every tick.
        var wholeSecond = (int)_elapsedSeconds;
        // Example: going from 0.98 s to 1.01 s changes the whole second from 0 to 1 and raises one
        // pair of notifications; further ticks inside the same second raise none.
        if (wholeSecond != _lastNotifiedSecond)
        {
            _lastNotifiedSecond = wholeSecond;
            OnPropertyChanged(nameof(TimeRemainingText));
            OnPropertyChanged(nameof(ProgressPercent));
        }

        // Auto-stop at the deadline.
        if (_totalDuration is { } total && _elapsedSeconds >= total.TotalSeconds)
        {
            // This check runs before the Auto-Cycle and pattern steps, so the final tick draws
            // nothing. Stop's own guard limits StopRequested to a single raise.
            Stop();
            return false;
        }

        // Once suspended by a manual selection, Auto-Cycle stays off, so the tester keeps control.
        if (_autoCycle && !_autoCycleSuspended && _patternElapsedSeconds >= AutoCycleSecondsPerPattern)
        {
            _patternElapsedSeconds = 0;
            // Wraps from 2 to 0, so GradientSweep is followed by Noise.
            _cycleIndex = (_cycleIndex + 1) % CycleOrder.Length;
            Pattern = CycleOrder[_cycleIndex];
        }

        switch (Pattern)
        {
            case ScreenWasherPattern.Noise:
                _noiseFlipSeconds += deltaSeconds;
                // Flips the noise type every 2 s. Any time beyond 2 s is dropped when the counter
                // resets.
                if (_noiseFlipSeconds >= NoiseColorFlipSeconds)
                {
                    _noiseFlipSeconds = 0;
                    UseColorNoise = !UseColorNoise;
                }
                // Noise is the only case that reports a needed redraw. The other patterns change
                // only through bound property notifications.
                return true;

            case ScreenWasherPattern.ColorCycle:
                _colorPhaseSeconds += deltaSeconds;
                // Example with a 250 ms hold and 16 ms ticks: 15 ticks reach 240 ms, and the 16th
                // reaches 256 ms and advances the colour. Because the counter resets to 0, the
                // real hold rounds up to a whole number of ticks.
                if (_colorPhaseSeconds * 1000 >= _colorHoldMs)
                {
                    _colorPhaseSeconds = 0;
                    // Wraps from black at index 4 back to red at index 0.
                    _cycleIndexForColor = (_cycleIndexForColor + 1) % CycleBrushes.Length;
                    OnPropertyChanged(nameof(CurrentCycleBrush));
                }
                return false;

            case ScreenWasherPattern.GradientSweep:
                _gradientPhaseSeconds += deltaSeconds;
                if (_gradientPhaseSeconds >= GradientSweepSecondsPerPass)
                {
                    _gradientPhaseSeconds = 0;
                    // The axis flips at the end of each 4 s pass, so horizontal and vertical
                    // sweeps alternate.
                    IsGradientVertical = !IsGradientVertical;
                }
                // Example: 1 s into a pass gives 0.25. The reset above returns it to 0 at each
                // pass boundary, which keeps it within 0 to just under 1.
                GradientOffsetRatio = _gradientPhaseSeconds / GradientSweepSecondsPerPass;
                return false;

            default:
                return false;
        }
    }

    private void SetPattern(ScreenWasherPattern pattern)
    {
        // Manual selection takes over, so Auto-Cycle stands down rather than fighting the tester.
        _autoCycleSuspended = true;
        _patternElapsedSeconds = 0;
        Pattern = pattern;
        // Slides have no place in CycleOrder, so selecting them leaves _cycleIndex on the last
        // cycling pattern.
        var index = Array.IndexOf(CycleOrder, pattern);
        if (index >= 0)
            _cycleIndex = index;
    }

    private void StepSlide(int direction)
    {
        // When the slides are not already showing, the first Next or Previous both switches to
        // them and moves one step. On a fresh run, Next therefore shows the second slide.
        if (Pattern != ScreenWasherPattern.UniformitySlides)
            SetPattern(ScreenWasherPattern.UniformitySlides);

        // Adding Slides.Length keeps the dividend non-negative. Previous from index 0 gives (0 - 1
        // + 9) % 9 = 8, which is the black slide.
        _slideIndex = (_slideIndex + direction + Slides.Length) % Slides.Length;
        OnPropertyChanged(nameof(CurrentSlideBrush));
        OnPropertyChanged(nameof(CurrentSlideLabel));
    }

    public void Stop()
    {
        if (_isFinished)
            return;
        // Set before raising the event, so a handler that calls Stop again returns at once.
        _isFinished = true;
        StopRequested?.Invoke(this, EventArgs.Empty);
    }

    private static SolidColorBrush Freeze(Color color)
    {
        // Frozen brushes cannot change, so they can be shared freely.
        var brush = new SolidColorBrush(color);
        // A frozen Freezable can also be read on threads other than the one that created it, which
        // suits these static brushes shared by every instance.
        brush.Freeze();
        return brush;
    }
}
