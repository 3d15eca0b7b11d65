/*
 * Plays either a sine test tone panned left, right or centre, or a WAV track from the app's Assets
 * folder. Every play call begins with Stop, which cancels the volume ramp and disposes the player
 * and reader, so only one sound plays at a time. Unless a volume has been set by hand, the track's
 * volume ramps from 0.5 to 1.0 over six seconds. Setting Volume cancels the ramp, and the value
 * stays in _manualVolume for later tracks. For stereo tracks, a nested provider silences one
 * channel frame by frame, while mono tracks ignore the channel.
 */
using System.Buffers;
using System.IO;
using GallaVia.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GallaVia.Services;

/// <summary>
/// Wraps NAudio.WaveOutEvent to generate test tones for left/right/both channel speaker tests,
/// and to play the built-in speaker-test track with a volume ramp.
/// </summary>
public sealed class AudioTestService : IAudioTestService, IDisposable
{
    private const float TrackStartVolume = 0.5f;
    private const float TrackEndVolume = 1.0f;
    private const int VolumeRampDurationMs = 6000;
    /// <summary>
    /// 6000 / 100 gives 60 steps, so the ramp writes the volume 61 times, starting at 0.5 and
    /// ending at 1.0.
    /// </summary>
    private const int VolumeRampStepMs = 100;

    private static readonly string TrackPath = Path.Combine(
        AppContext.BaseDirectory,
        "Assets", "Audio", "speaker-test-track.wav");

    private WaveOutEvent? _player;
    private AudioFileReader? _trackReader;
    private CancellationTokenSource? _volumeRampCts;
    private float? _manualVolume;
    private StereoPanSampleProvider? _stereoPanProvider;
    private AudioChannel _trackChannel = AudioChannel.Both;

    public bool IsTrackPlaying => _trackReader is not null && _player?.PlaybackState == PlaybackState.Playing;
    public bool IsTrackPaused => _trackReader is not null && _player?.PlaybackState == PlaybackState.Paused;

    public float Volume
    {
        // Falls back from the live reader, to the last manual value, to the 0.5 start volume.
        get => _trackReader?.Volume ?? _manualVolume ?? TrackStartVolume;
        set
        {
            // A value of 1.3 becomes 1.0. The ramp is cancelled so it cannot overwrite the user's
            // choice on its next step.
            var clamped = Math.Clamp(value, 0f, 1f);
            _manualVolume = clamped;
            _volumeRampCts?.Cancel();
            _volumeRampCts = null;
            if (_trackReader != null)
                _trackReader.Volume = clamped;
        }
    }

    public TimeSpan TrackPosition
    {
        get => _trackReader?.CurrentTime ?? TimeSpan.Zero;
        set
        {
            if (_trackReader == null) return;
            var target = value;
            // Clamps seeks into the range from zero to the track length.
            if (target < TimeSpan.Zero) target = TimeSpan.Zero;
            else if (target > _trackReader.TotalTime) target = _trackReader.TotalTime;
            _trackReader.CurrentTime = target;
        }
    }

    public TimeSpan TrackDuration => _trackReader?.TotalTime ?? TimeSpan.Zero;

    public AudioChannel TrackChannel
    {
        get => _trackChannel;
        set
        {
            _trackChannel = value;
            // Updating the live provider makes a channel change apply mid-playback. For mono
            // tracks there is no provider, so the value is only stored.
            if (_stereoPanProvider != null)
                _stereoPanProvider.Channel = value;
        }
    }

    public void PlayChannelTone(AudioChannel channel, double frequencyHz = 440)
    {
        Stop();

        // A mono 44.1 kHz sine wave at gain 0.4. The panner turns it into stereo, with -1 fully
        // left, 1 fully right and 0 centred for Both or any other value.
        var generator = new SignalGenerator(44100, 1)
        {
            Type = SignalGeneratorType.Sin,
            Frequency = frequencyHz,
            Gain = 0.4,
        };

        var panned = new PanningSampleProvider(generator)
        {
            Pan = channel switch
            {
                AudioChannel.Left => -1f,
                AudioChannel.Right => 1f,
                _ => 0f,
            },
        };

        _player = new WaveOutEvent();
        _player.Init(panned);
        _player.Play();
    }

    public void PlayTrack(AudioChannel channel)
    {
        Stop();

        // Stop has already run, so any earlier sound is silenced even when this throws.
        if (!File.Exists(TrackPath))
            throw new FileNotFoundException("Speaker test track not found.", TrackPath);

        _trackReader = new AudioFileReader(TrackPath)
        {
            Volume = _manualVolume ?? TrackStartVolume,
        };

        _trackChannel = channel;
        ISampleProvider provider;
        // Only two-channel files can have one side zeroed, because the provider assumes L, R
        // pairs.
        if (_trackReader.WaveFormat.Channels == 2)
        {
            _stereoPanProvider = new StereoPanSampleProvider(_trackReader, channel);
            provider = _stereoPanProvider;
        }
        else
        {
            _stereoPanProvider = null;
            provider = _trackReader;
        }

        _player = new WaveOutEvent();
        _player.Init(provider);
        _player.Play();

        // A manual volume takes precedence, so no ramp starts.
        if (_manualVolume is null)
            StartVolumeRamp();
    }

    public void PauseTrack()
    {
        // Acts on whichever player exists, tone or track, and does nothing when none does.
        _player?.Pause();
    }

    public void ResumeTrack()
    {
        _player?.Play();
    }

    private void StartVolumeRamp()
    {
        // Cancelling the previous token keeps two ramps from writing the volume at once.
        _volumeRampCts?.Cancel();
        var cts = new CancellationTokenSource();
        _volumeRampCts = cts;
        // Fire-and-forget: the ramp runs on its own, and cancellation is its only way to stop
        // early.
        _ = RunVolumeRampAsync(cts.Token);
    }

    private async Task RunVolumeRampAsync(CancellationToken cancellationToken)
    {
        var steps = VolumeRampDurationMs / VolumeRampStepMs;
        try
        {
            for (var i = 0; i <= steps && !cancellationToken.IsCancellationRequested; i++)
            {
                // Stop sets the reader to null, so the loop ends once the track is gone.
                if (_trackReader == null)
                    break;
                // With i = 30, t = 0.5 and the volume is 0.75.
                var t = (double)i / steps;
                _trackReader.Volume = (float)(TrackStartVolume + (TrackEndVolume - TrackStartVolume) * t);
                // Back on the caller's thread, like Stop and PlayTrack, so the reader can't be
                // cleared or disposed between the check and the write.
                await Task.Delay(VolumeRampStepMs, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Stop()
    {
        // The ramp is cancelled first and the player is disposed before the reader, so nothing is
        // still pulling samples from a disposed reader.
        _volumeRampCts?.Cancel();
        _volumeRampCts = null;
        _player?.Stop();
        _player?.Dispose();
        _player = null;
        _trackReader?.Dispose();
        _trackReader = null;
        _stereoPanProvider = null;
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Sample provider that zeroes out left or right samples per buffer based on the track's channel.
    /// NAudio's AudioFileReader outputs interleaved [L, R, L, R...], so zeroing in place works.
    /// </summary>
    private sealed class StereoPanSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        public AudioChannel Channel { get; set; }

        public StereoPanSampleProvider(ISampleProvider source, AudioChannel channel)
        {
            _source = source;
            Channel = channel;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var samplesRead = _source.Read(buffer, offset, count);
            if (Channel == AudioChannel.Both)
                return samplesRead;

            var channels = _source.WaveFormat.Channels; // guaranteed 2 at this point
            // Steps one frame of two samples at a time. A trailing odd sample is left untouched:
            // with 5 samples read, frames start at 0 and 2, and sample 4 is skipped.
            for (var i = 0; i + channels <= samplesRead; i += channels)
            {
                if (Channel == AudioChannel.Left)
                    buffer[offset + i + 1] = 0f; // zero right channel
                else if (Channel == AudioChannel.Right)
                    buffer[offset + i] = 0f; // zero left channel
            }
            return samplesRead;
        }
    }
}

public interface IAudioTestService
{
    float Volume { get; set; }
    TimeSpan TrackPosition { get; set; }
    TimeSpan TrackDuration { get; }
    AudioChannel TrackChannel { get; set; }
    void PlayChannelTone(AudioChannel channel, double frequencyHz = 440);
    void PlayTrack(AudioChannel channel);
    void PauseTrack();
    void ResumeTrack();
    void Stop();
}
