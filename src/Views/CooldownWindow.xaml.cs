/*
 * Counts a cooldown down once a second, showing minutes:seconds and a progress bar that fills as
 * time passes. The task from WaitAsync completes when the countdown ends, the skip button is
 * pressed or the window closes. TrySetResult lets Finish and OnClosed both complete it without
 * error.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GallaVia.Views;

public partial class CooldownWindow : Window
{
    private readonly DispatcherTimer _timer;
    private readonly int _totalSeconds;
    private readonly TaskCompletionSource<bool> _completionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _secondsRemaining;

    public CooldownWindow(TimeSpan duration)
    {
        InitializeComponent();
        // Durations under one second become 1, so the progress division never divides by zero.
        // Fractions are truncated, so 90.7 s counts from 90.
        _totalSeconds = Math.Max(1, (int)duration.TotalSeconds);
        _secondsRemaining = _totalSeconds;
        UpdateDisplay();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public Task WaitAsync() => _completionSource.Task;

    private void OnTick(object? sender, EventArgs e)
    {
        _secondsRemaining--;
        UpdateDisplay();
        if (_secondsRemaining <= 0)
        {
            Finish();
        }
    }

    private void UpdateDisplay()
    {
        var remaining = Math.Max(0, _secondsRemaining);
        // For example, 75 seconds remaining shows 1:15.
        CountdownText.Text = $"{remaining / 60}:{remaining % 60:00}";
        CooldownProgressBar.Value = 1d - ((double)remaining / _totalSeconds);
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e) => Finish();

    private void Finish()
    {
        _timer.Stop();
        _completionSource.TrySetResult(true);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        _completionSource.TrySetResult(true);
        base.OnClosed(e);
    }
}
