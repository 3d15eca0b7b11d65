/*
 * Checks the camera and microphone services without hardware. Camera names are supplied through
 * the GALLAVIA_CAMERAS variable. A synthetic 16-bit sample buffer is handed by reflection to the
 * microphone service's private buffer handler, and its level event is read back.
 */
using System.Reflection;
using GallaVia.Services;
using NAudio.Wave;
using Xunit;

namespace GallaVia.Tests;

/// <summary>
/// The camera is a device that the AForge stand-in lists from GALLAVIA_CAMERAS; the microphone's
/// buffers come from NAudio's recorder, so one is handed to the service's own handler here.
/// </summary>
public class DeviceTests
{
    [Fact]
    public void CamerasAreListedAndNoCameraIsRefused()
    {
        var camera = new CameraService();
        // The variable is process-wide, so it is cleared before the first check and again in the
        // finally block.
        Environment.SetEnvironmentVariable("GALLAVIA_CAMERAS", null);
        Assert.Empty(camera.GetAvailableCameras());
        var none = Assert.Throws<InvalidOperationException>(() => camera.Start());
        Assert.Contains("No camera", none.Message);

        Environment.SetEnvironmentVariable("GALLAVIA_CAMERAS", "Front camera; Rear camera");
        try { Assert.Equal(["Front camera", "Rear camera"], camera.GetAvailableCameras()); }
        finally { Environment.SetEnvironmentVariable("GALLAVIA_CAMERAS", null); }
    }

    [Fact]
    public void TheMicrophoneLevelAndPitchComeFromTheSamples()
    {
        (double Db, double Hz) Measure(Func<int, double> wave)
        {
            var mic = new MicTestService();
            MicLevelEventArgs? level = null;
            mic.LevelUpdated += (_, e) => level = e;
            var buffer = new byte[2205 * 2];                                // 50 ms at 44.1 kHz
            for (int i = 0; i < 2205; i++) BitConverter.GetBytes((short)Math.Round(wave(i))).CopyTo(buffer, i * 2);
            typeof(MicTestService).GetMethod("OnDataAvailable", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(mic, [null, new WaveInEventArgs(buffer, buffer.Length)]);
            return (level!.DecibelLevel, level.EstimatedFrequencyHz);
        }

        // An amplitude of 3277·√2 gives an RMS of 3277, and 3277 / 32768 ≈ 0.1, so the level is
        // 20·log10(0.1) = -20 dB against full scale.
        var tone = Measure(i => 3277 * Math.Sqrt(2) * Math.Sin(2 * Math.PI * 1000 * (i + 0.5) / 44100));
        Assert.Equal(-20, tone.Db, 0);
        Assert.InRange(tone.Hz, 980, 1020);
        var silence = Measure(_ => 0);
        // The expected -90.3 dB equals 20·log10(1/32768), so silence is expected to read at that
        // value rather than minus infinity, with no pitch.
        Assert.Equal(-90.3, silence.Db, 1);
        Assert.Equal(0, silence.Hz);
    }
}
