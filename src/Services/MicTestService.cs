/*
 * Records 16-bit mono 44.1 kHz audio from one input device in 50 ms buffers. For each buffer it
 * computes an RMS level in dBFS and a zero-crossing pitch estimate, then raises LevelUpdated.
 * Start calls Stop first, so only one capture runs at a time.
 */
using NAudio.Wave;

namespace GallaVia.Services;

public class MicLevelEventArgs : EventArgs
{
    /// <summary>RMS level in dBFS (0 dBFS = full scale, typically a negative number).</summary>
    public double DecibelLevel { get; init; }

    /// <summary>Rough dominant frequency estimate from zero-crossing rate, in Hz.</summary>
    public double EstimatedFrequencyHz { get; init; }
}

/// <summary>
/// Captures microphone input and reports RMS level in dBFS plus a rough zero-crossing frequency estimate.
/// </summary>
public sealed class MicTestService : IMicTestService, IDisposable
{
    private const int SampleRate = 44100;
    private const int BitsPerSample = 16;
    private const int Channels = 1;

    private WaveInEvent? _waveIn;

    public event EventHandler<MicLevelEventArgs>? LevelUpdated;

    public IReadOnlyList<string> GetAvailableMicrophones()
    {
        // List positions match the device numbers that Start accepts.
        var devices = new List<string>(WaveInEvent.DeviceCount);
        for (var i = 0; i < WaveInEvent.DeviceCount; i++)
            devices.Add(WaveInEvent.GetCapabilities(i).ProductName);
        return devices;
    }

    public void Start(int deviceIndex = 0)
    {
        Stop();

        var count = WaveInEvent.DeviceCount;
        if (count == 0)
            throw new InvalidOperationException("No microphone devices were found on this system.");

        _waveIn = new WaveInEvent
        {
            DeviceNumber = Math.Clamp(deviceIndex, 0, count - 1),
            WaveFormat = new WaveFormat(SampleRate, BitsPerSample, Channels),
            BufferMilliseconds = 50,
        };

        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.StartRecording();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Two bytes per 16-bit sample. A 50 ms buffer holds about 2205 samples, and buffers with
        // fewer than two samples are skipped.
        var sampleCount = e.BytesRecorded / 2;
        if (sampleCount < 2)
            return;

        double sumSquares = 0;
        var zeroCrossings = 0;
        short previousSample = 0;

        for (var i = 0; i < sampleCount; i++)
        {
            var sample = BitConverter.ToInt16(e.Buffer, i * 2);
            sumSquares += (double)sample * sample;

            // Zero samples are never counted but do become previousSample. Because Math.Sign(0) is
            // 0, the next non-zero sample always counts as a crossing: 5, 0, 5 counts one.
            if (i > 0 && sample != 0 && Math.Sign(sample) != Math.Sign(previousSample))
                zeroCrossings++;

            previousSample = sample;
        }

        // An RMS of 3277 gives about -20 dBFS, and silence bottoms out at about -90.3 dBFS.
        var rms = Math.Sqrt(sumSquares / sampleCount);

        // dBFS: 20*log10(rms/32767); guard against zero to avoid -Infinity.
        var decibels = 20.0 * Math.Log10(Math.Max(rms, 1) / short.MaxValue);

        // Zero crossings per second, halved because each full cycle crosses zero twice.
        var durationSeconds = (double)sampleCount / SampleRate;
        // 2205 samples (0.05 s) with 100 crossings gives 100 / 0.1 = 1000 Hz.
        var estimatedFrequency = zeroCrossings / (2.0 * durationSeconds);

        LevelUpdated?.Invoke(this, new MicLevelEventArgs
        {
            DecibelLevel = decibels,
            EstimatedFrequencyHz = estimatedFrequency,
        });
    }

    public void Stop()
    {
        if (_waveIn is null)
            return;

        // The handler is detached first, so no further buffers reach OnDataAvailable while the
        // device stops.
        _waveIn.DataAvailable -= OnDataAvailable;
        _waveIn.StopRecording();
        _waveIn.Dispose();
        _waveIn = null;
    }

    public void Dispose()
    {
        Stop();
    }
}

public interface IMicTestService : IDisposable
{
    event EventHandler<MicLevelEventArgs>? LevelUpdated;
    IReadOnlyList<string> GetAvailableMicrophones();
    void Start(int deviceIndex = 0);
    void Stop();
}
