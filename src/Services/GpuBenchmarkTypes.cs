/*
 * Holds data passed around a GPU benchmark run: a telemetry sample tagged with time and stage, a
 * progress snapshot for the UI, and one frame's timing breakdown. All three carry no behaviour.
 * Record types and init-only properties make each snapshot fixed once it is created.
 */
using System;
using GallaVia.Helpers;

namespace GallaVia.Services
{
    /// <summary>
    /// One sample of live GPU readings taken while the benchmark runs, with the time it was taken
    /// and the stage it belongs to.
    /// </summary>
    public sealed record GpuTelemetrySample(double ElapsedSeconds, GpuBenchmarkStage Stage, GpuTelemetryReading Reading);

    /// <summary>
    /// Progress for the on-screen bar and status line.
    /// </summary>
    public sealed class GpuRenderProgress
    {
        /// <summary>
        /// Stage that FramesDone and FramesInStage refer to.
        /// </summary>
        public GpuBenchmarkStage Stage { get; init; }
        /// <summary>Frames completed in the current stage.</summary>
        public int FramesDone { get; init; }
        /// <summary>Total frames the current stage intends to render.</summary>
        public int FramesInStage { get; init; }
        /// <summary>
        /// Wall time of the latest frame in milliseconds, unlike RollingFrameMs, which averages
        /// over the trailing window.
        /// </summary>
        public double LastFrameMs { get; init; }
        /// <summary>Mean frame time over the most recent trailing window.</summary>
        public double RollingFrameMs { get; init; }
        public double ElapsedSeconds { get; init; }
    }

    /// <summary>
    /// One rendered frame's wall time split into its host-side halves — <c>submit</c> and
    /// <c>wait</c>. <c>GpuMs</c> and <c>SceneGpuMs</c> are the GPU's own elapsed times, null where
    /// none were measured.
    /// </summary>
    public readonly record struct GpuFrameTiming(
        int FrameIndex, double WallMs, double SubmitMs, double WaitMs, double? GpuMs, double? SceneGpuMs);

    /// <summary>The stages of a GPU run, as GpuRenderProgress reports them.</summary>
    public enum GpuBenchmarkStage
    {
        Initializing,
        WarmUp,
        Measuring,
        Sustained,
    }
}
