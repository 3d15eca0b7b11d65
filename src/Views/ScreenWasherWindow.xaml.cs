/*
 * On source initialization the window moves onto the chosen monitor. On load it takes keyboard
 * focus, blocks display sleep, hooks per-frame rendering and starts a quarter-second idle timer.
 * Each frame passes its elapsed milliseconds to the view model, which decides whether the noise
 * advances. Input resets an activity timestamp that the idle timer compares against fixed delays
 * to hide the cursor and then the controls. A stop request closes the window asynchronously, and
 * closing runs a one-time teardown that undoes each of these steps.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GallaVia.Helpers;
using GallaVia.ViewModels;

namespace GallaVia.Views;

/// <summary>
/// Code-behind for the fullscreen screen-washer window. Drives the noise animation off
/// <see cref="CompositionTarget.Rendering"/>, letting the view model's tick decide when an
/// advance is due, keeps an inactivity watchdog that hides the cursor and fades the floating
/// controls after a short idle period, and holds the display awake while the window is shown.
/// </summary>
public partial class ScreenWasherWindow : Window
{
    /// <summary>
    /// The cursor hides after 2 s idle and the controls after 3 s. Both are checked only on the 250
    /// ms idle tick, so a hide can come up to about 250 ms late.
    /// </summary>
    private static readonly TimeSpan CursorIdleDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ControlsIdleDelay = TimeSpan.FromSeconds(3);

    private readonly ScreenWasherViewModel _viewModel;
    private readonly DisplayMonitor _targetMonitor;
    private readonly Stopwatch _frameClock = new();
    /// <summary>
    /// Stopwatch tick count at the previous Rendering callback; each frame's delta is measured from
    /// it.
    /// </summary>
    private long _lastFrameTicks;

    /// <summary>
    /// Tracks the Rendering subscription so that unhooking happens only once, even when both the
    /// exception path and Teardown call it.
    /// </summary>
    private bool _renderHooked;
    private DisplaySleepBlocker? _sleepBlocker;
    private DispatcherTimer? _idleTimer;
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    private bool _cursorHidden;
    /// <summary>
    /// Guards Teardown so it runs at most once.
    /// </summary>
    private bool _torndown;

    public ScreenWasherWindow(ScreenWasherViewModel viewModel, DisplayMonitor targetMonitor)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _targetMonitor = targetMonitor;
        DataContext = viewModel;
        _viewModel.StopRequested += OnStopRequested;
    }

    /// <summary>
    /// The native handle first exists at this point, and MoveToTargetMonitor needs it.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        MoveToTargetMonitor();
    }

    /// <summary>
    /// Passes the monitor's Left, Top, Width and Height straight to SetWindowPos, which works in
    /// screen pixels rather than WPF's device-independent units.
    /// </summary>
    private void MoveToTargetMonitor()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Without a handle there is nothing to position, so the window keeps its WPF placement.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        // SWP_NOZORDER | SWP_NOACTIVATE
        NativeMethods.SetWindowPos(handle, IntPtr.Zero,
            _targetMonitor.Left, _targetMonitor.Top,
            _targetMonitor.Width, _targetMonitor.Height,
            0x0004u | 0x0010u);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Setting both window focus and keyboard focus lets the PreviewKeyDown shortcuts work
        // without a click first.
        Focus();
        Keyboard.Focus(this);

        // Display sleep stays blocked until Teardown disposes this.
        _sleepBlocker = new DisplaySleepBlocker();
        // Restarting the clock and seeding the last-frame ticks makes the first frame's delta
        // count from load time.
        _frameClock.Restart();
        _lastFrameTicks = _frameClock.ElapsedTicks;
        CompositionTarget.Rendering += OnRendering;
        _renderHooked = true;

        // Background priority lets input and rendering run ahead of the idle check, and the 250 ms
        // interval bounds how late a hide can fire.
        _idleTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _idleTimer.Tick += OnIdleTimerTick;
        _idleTimer.Start();

        // Starts the idle countdown at load with the cursor and controls shown.
        MarkActivity();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var now = _frameClock.ElapsedTicks;
        // Converts the tick delta to milliseconds. For example, 166,667 ticks at a 10,000,000 Hz
        // frequency gives about 16.67 ms.
        var elapsedMs = (now - _lastFrameTicks) * 1000.0 / Stopwatch.Frequency;
        _lastFrameTicks = now;
        // A zero delta, as when two callbacks land on the same tick, is skipped so the view model
        // never gets a non-positive time step.
        if (elapsedMs <= 0)
        {
            return;
        }

        try
        {
            // Advance the noise only when the view model's tick calls for a new frame and the
            // noise surface is the one being shown.
            if (_viewModel.Tick(elapsedMs) && Noise.Visibility == Visibility.Visible)
            {
                Noise.Advance(_viewModel.UseColorNoise);
            }
        }
        catch (Exception)
        {
            // Tear down the render hook rather than letting a persistent exception repeat
            // on every frame.
            UnhookRendering();
        }
    }

    /// <summary>
    /// Stops the per-frame noise loop. Used both on teardown and when a Rendering handler throws,
    /// so a single bad frame can't turn into a per-frame crash loop.
    /// </summary>
    private void UnhookRendering()
    {
        if (!_renderHooked)
        {
            return;
        }

        // The flag is cleared before unsubscribing, so a later call from Teardown after a frame
        // exception does nothing.
        _renderHooked = false;
        CompositionTarget.Rendering -= OnRendering;
        _frameClock.Stop();
    }

    /// <summary>
    /// Any routed input event wired here counts as activity and resets the idle clock.
    /// </summary>
    private void OnUserActivity(object sender, InputEventArgs e)
    {
        MarkActivity();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Every key press counts as activity, including keys that fall through to default.
        MarkActivity();
        // The number keys are reported as D1–D4 on the main row but as NumPad1–NumPad4 on a
        // numeric keypad; accept both.
        switch (e.Key)
        {
            case Key.Escape:
                _viewModel.Stop();
                break;
            case Key.Left:
                _viewModel.PreviousSlideCommand.Execute(null);
                break;
            case Key.Right:
                _viewModel.NextSlideCommand.Execute(null);
                break;
            case Key.D1 or Key.NumPad1:
                _viewModel.SelectNoiseCommand.Execute(null);
                break;
            case Key.D2 or Key.NumPad2:
                _viewModel.SelectColorCycleCommand.Execute(null);
                break;
            case Key.D3 or Key.NumPad3:
                _viewModel.SelectGradientCommand.Execute(null);
                break;
            case Key.D4 or Key.NumPad4:
                _viewModel.SelectSlidesCommand.Execute(null);
                break;
            default:
                // Unmapped keys return without setting Handled, so they keep routing as usual.
                return;
        }

        // Mapped keys are marked handled so controls in the window don't act on them as well.
        e.Handled = true;
    }

    private void MarkActivity()
    {
        _lastActivityUtc = DateTime.UtcNow;
        // The cursor override is cleared only when this window set it, so this path leaves any
        // other override alone.
        if (_cursorHidden)
        {
            _cursorHidden = false;
            Mouse.OverrideCursor = null;
        }

        // Controls are re-shown on every activity; OnIdleTimerTick is the only place here that
        // hides them.
        _viewModel.AreControlsVisible = true;
    }

    private void OnIdleTimerTick(object? sender, EventArgs e)
    {
        // For example, 2.1 s of idle hides the cursor but keeps the controls, while 3.0 s hides
        // both.
        var idle = DateTime.UtcNow - _lastActivityUtc;
        if (!_cursorHidden && idle >= CursorIdleDelay)
        {
            _cursorHidden = true;
            // OverrideCursor applies to the whole application, which is why MarkActivity and
            // Teardown both clear it.
            Mouse.OverrideCursor = Cursors.None;
        }

        if (_viewModel.AreControlsVisible && idle >= ControlsIdleDelay)
        {
            _viewModel.AreControlsVisible = false;
        }
    }

    private void OnStopRequested(object? sender, EventArgs e)
    {
        // Close is queued rather than called inline so the window doesn't close from inside the
        // view model's event raise.
        Dispatcher.BeginInvoke(new Action(Close), DispatcherPriority.Normal);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Teardown runs on every close, whether it came from Escape, a stop request or the system.
        Teardown();
        base.OnClosed(e);
    }

    private void Teardown()
    {
        if (_torndown)
        {
            return;
        }

        _torndown = true;
        UnhookRendering();
        // Unsubscribing drops the view model's reference to this window.
        _viewModel.StopRequested -= OnStopRequested;
        if (_idleTimer is not null)
        {
            _idleTimer.Stop();
            _idleTimer.Tick -= OnIdleTimerTick;
            _idleTimer = null;
        }

        // Cleared unconditionally so a hidden cursor never outlasts the window.
        Mouse.OverrideCursor = null;
        _cursorHidden = false;
        _sleepBlocker?.Dispose();
        _sleepBlocker = null;
        // Release the noise buffer so it doesn't stay resident for the rest of the run.
        Noise.ReleaseBuffer();
    }
}
