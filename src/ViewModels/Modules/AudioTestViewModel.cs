/*
 * Drives the speaker check: short per-channel tone playback that the user confirms side by side,
 * plus a separately controlled test track with pause, seek and volume. Commands call private
 * methods that talk to IAudioTestService and then mirror its state in bindable flags, so the
 * service and the flags change together in the same method. While the track runs, a
 * DispatcherTimer polls its position every 250 ms, and BeginSeek/CommitSeek suspend that polling
 * during a drag. ExecuteAsync waits on CompletionSource and stops all playback once the test
 * finishes.
 */
using System.Windows.Threading;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels.Modules;

/// <summary>
/// Plays a per-channel sine test tone, then asks the user to confirm they heard
/// it through the correct side. Also exposes a separate, longer-running
/// stereo-track playback (one channel at a time) with a position slider and
/// volume controls.
/// </summary>
public class AudioTestViewModel : TestModuleViewModelBase
{
    private static readonly TimeSpan PositionSyncInterval = TimeSpan.FromMilliseconds(250);

    private readonly IAudioTestService _audioService;
    private bool _leftConfirmed;
    private bool _rightConfirmed;
    private bool _isPlaying;
    /// <summary>
    /// Null when nothing is playing; Stop resets it to null.
    /// </summary>
    private AudioChannel? _currentlyPlayingChannel;
    private AudioChannel _selectedTrackChannel = AudioChannel.Both;
    private bool _isTrackPlaying;
    private bool _isTrackPaused;
    private double _trackPositionSeconds;
    private double _trackDurationSeconds;
    private double _volumePercent;
    /// <summary>
    /// Level restored on unmute. It starts at 100 so that unmuting from zero has a level to go back
    /// to.
    /// </summary>
    private double _volumeBeforeMute = 100;
    private bool _isSeeking;
    private DispatcherTimer? _positionTimer;

    public AudioTestViewModel(IAudioTestService audioService)
        : base(TestModule.Audio, "Speaker Check", "Left / right channel tone playback")
    {
        _audioService = audioService;
        // The field is seeded directly, bypassing the VolumePercent setter, so construction does
        // not write the volume back to the service; a service volume of 0.8 shows as 80.
        _volumePercent = _audioService.Volume * 100;

        PlayLeftCommand = new RelayCommand(_ => Play(AudioChannel.Left));
        PlayRightCommand = new RelayCommand(_ => Play(AudioChannel.Right));
        StopCommand = new RelayCommand(_ => Stop());
        ConfirmLeftHeardCommand = new RelayCommand(_ => LeftConfirmed = true);
        ConfirmRightHeardCommand = new RelayCommand(_ => RightConfirmed = true);
        // Continue is enabled only once both sides are confirmed; the confirmation setters raise
        // CanExecuteChanged so the button re-evaluates.
        ContinueCommand = new RelayCommand(_ => ConfirmPass(), _ => LeftConfirmed && RightConfirmed);
        ReportIssueCommand = new RelayCommand(_ => ConfirmFail());

        PlayTrackCommand = new RelayCommand(_ => PlayTrack());
        PauseResumeTrackCommand = new RelayCommand(_ => TogglePauseResumeTrack());
        MuteCommand = new RelayCommand(_ => ToggleMute());
        SetVolume50Command = new RelayCommand(_ => VolumePercent = 50);
        SetVolume100Command = new RelayCommand(_ => VolumePercent = 100);
    }

    public bool LeftConfirmed
    {
        get => _leftConfirmed;
        private set { if (SetField(ref _leftConfirmed, value)) ContinueCommand.RaiseCanExecuteChanged(); }
    }

    public bool RightConfirmed
    {
        get => _rightConfirmed;
        private set { if (SetField(ref _rightConfirmed, value)) ContinueCommand.RaiseCanExecuteChanged(); }
    }

    public bool IsPlaying { get => _isPlaying; private set => SetField(ref _isPlaying, value); }

    public AudioChannel? CurrentlyPlayingChannel
    {
        get => _currentlyPlayingChannel;
        private set => SetField(ref _currentlyPlayingChannel, value);
    }

    /// <summary>Which channel the long-running stereo track plays on. Changing this
    /// mid-playback silently hops the track over via <see cref="IAudioTestService.TrackChannel"/>.</summary>
    public AudioChannel SelectedTrackChannel
    {
        get => _selectedTrackChannel;
        set
        {
            if (!SetField(ref _selectedTrackChannel, value)) return;
            // Only forwarded while a track is loaded; when idle, the new channel is just
            // remembered and used by the next PlayTrack.
            if (IsTrackPlaying || IsTrackPaused) _audioService.TrackChannel = value;
        }
    }

    public bool IsTrackPlaying { get => _isTrackPlaying; private set => SetField(ref _isTrackPlaying, value); }

    public bool IsTrackPaused { get => _isTrackPaused; private set => SetField(ref _isTrackPaused, value); }

    public double TrackPositionSeconds
    {
        get => _trackPositionSeconds;
        set => SetField(ref _trackPositionSeconds, value);
    }

    public double TrackDurationSeconds { get => _trackDurationSeconds; private set => SetField(ref _trackDurationSeconds, value); }

    public double VolumePercent
    {
        get => _volumePercent;
        set
        {
            if (!SetField(ref _volumePercent, value)) return;
            // Maps the 0–100 percentage to the service's 0–1 scale, so 50 becomes 0.5f; IsMuted is
            // raised by hand because it is computed from this value.
            _audioService.Volume = (float)(value / 100.0);
            OnPropertyChanged(nameof(IsMuted));
        }
    }

    public bool IsMuted => VolumePercent <= 0;

    public RelayCommand PlayLeftCommand { get; }

    public RelayCommand PlayRightCommand { get; }

    public RelayCommand StopCommand { get; }

    public RelayCommand ConfirmLeftHeardCommand { get; }

    public RelayCommand ConfirmRightHeardCommand { get; }

    public RelayCommand ContinueCommand { get; }

    public RelayCommand ReportIssueCommand { get; }

    public RelayCommand PlayTrackCommand { get; }

    public RelayCommand PauseResumeTrackCommand { get; }

    public RelayCommand MuteCommand { get; }

    public RelayCommand SetVolume50Command { get; }

    public RelayCommand SetVolume100Command { get; }

    private void Play(AudioChannel channel)
    {
        // Fixed 440 Hz tone on the chosen side; the track flags are cleared so the track controls
        // no longer show as active.
        _audioService.PlayChannelTone(channel, 440);
        IsPlaying = true;
        IsTrackPlaying = false;
        IsTrackPaused = false;
        CurrentlyPlayingChannel = channel;
    }

    private void PlayTrack()
    {
        // If any step throws, the exception is swallowed and the remaining steps are skipped; when
        // the service call itself fails, no flag changes and the timer stays off.
        try
        {
            _audioService.PlayTrack(SelectedTrackChannel);
            IsPlaying = true;
            IsTrackPlaying = true;
            IsTrackPaused = false;
            CurrentlyPlayingChannel = SelectedTrackChannel;
            // Duration is read after PlayTrack so it matches the track just started; the position
            // restarts at zero.
            TrackDurationSeconds = _audioService.TrackDuration.TotalSeconds;
            TrackPositionSeconds = 0;
            StartPositionTimer();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Called by the view when the user starts dragging the position slider.
    /// The position timer keeps firing during a drag, so without this the polled
    /// position would keep moving the thumb back to where the audio actually is,
    /// fighting the drag.</summary>
    public void BeginSeek() => _isSeeking = true;

    /// <summary>Commits a seek once the user has finished moving the slider, rather
    /// than on every Value change while dragging.</summary>
    public void CommitSeek()
    {
        _isSeeking = false;
        // Nothing to seek when no track is loaded; the drag flag is still cleared first so polling
        // resumes.
        if (!IsTrackPlaying && !IsTrackPaused) return;
        _audioService.TrackPosition = TimeSpan.FromSeconds(TrackPositionSeconds);
    }

    private void StartPositionTimer()
    {
        // Created once and reused; removing the handler before adding it keeps exactly one Tick
        // subscription across repeated PlayTrack calls.
        _positionTimer ??= new DispatcherTimer { Interval = PositionSyncInterval };
        _positionTimer.Tick -= OnPositionTimerTick;
        _positionTimer.Tick += OnPositionTimerTick;
        _positionTimer.Start();
    }

    private void StopPositionTimer() => _positionTimer?.Stop();

    private void OnPositionTimerTick(object? sender, EventArgs e)
    {
        // Skipped mid-drag so the poll does not overwrite the position the user is dragging to.
        if (_isSeeking) return;
        TrackPositionSeconds = _audioService.TrackPosition.TotalSeconds;
    }

    private void ToggleMute()
    {
        // Example: at 70%, mute stores 70 and sets 0, and the next toggle restores 70.
        if (VolumePercent > 0)
        {
            _volumeBeforeMute = VolumePercent;
            VolumePercent = 0;
        }
        else
        {
            VolumePercent = _volumeBeforeMute > 0 ? _volumeBeforeMute : 100;
        }
    }

    private void TogglePauseResumeTrack()
    {
        // Ignored unless a track is running; tone playback has no pause.
        if (!IsTrackPlaying) return;
        if (IsTrackPaused)
        {
            _audioService.ResumeTrack();
            IsTrackPaused = false;
        }
        else
        {
            _audioService.PauseTrack();
            IsTrackPaused = true;
        }
    }

    private void Stop()
    {
        // Resets every flag and the slider range to zero so the track controls return to idle, and
        // halts position polling.
        _audioService.Stop();
        IsPlaying = false;
        IsTrackPlaying = false;
        IsTrackPaused = false;
        CurrentlyPlayingChannel = null;
        StopPositionTimer();
        TrackPositionSeconds = 0;
        TrackDurationSeconds = 0;
    }

    protected override async Task<bool> ExecuteAsync(CancellationToken cancellationToken)
    {
        RegisterCancellation(cancellationToken);
        // Blocks until CompletionSource completes, then silences any tone or track before handing
        // back the pass/fail value.
        var result = await CompletionSource.Task;
        Stop();
        return result;
    }
}
