/*
 * Runs a fixed fractal rendering workload on a background thread and builds one result record from
 * its timings. Run drives three phases in order: warmup passes until the pass means settle or a
 * time cap is hit, five scored passes, then sustained load until the requested total duration.
 * FramePipeline sits between that loop and Renderer: it hands each frame to a rotating slot, keeps
 * at most two frames outstanding, and on retiring a frame passes a timing record and its pass tag
 * to the Retired callback set in Run. That callback owns the shared aggregates (per-pass sums,
 * frame logs, the sustained curve), so it must be assigned before the first Submit. Renderer owns
 * the Direct3D 11 device and issues the raymarch, resolve and readback commands, while
 * TelemetryRecorder samples a reading source on its own thread and labels each sample with the
 * current stage.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using GallaVia.Helpers;
using DxgiFormat = Vortice.DXGI.Format;
using MapFlags = Vortice.Direct3D11.MapFlags;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace GallaVia.Services;

/// <summary>
/// Direct3D 11 raymarched fractal workload: a Mandelbulb-style fractal DISTANCE FIELD, drawn by
/// full-screen ray-marching ("raytracing via signed distance fields") with ambient occlusion and
/// soft shadows, shaded at constant per-pixel cost.
///
/// It is NOT an actual ray tracer: no acceleration structures, no reflection or refraction bounces.
/// The cost is dominated by ray VOLUME — every pixel marches up to MaxRaySteps times, and each step
/// evaluates the fractal to FractalIters power iterations, plus up to ShadowSteps more per shadow ray.
///
/// The scene is rendered at 5120x2880 and box-filtered down to 2560x1440: 2x2 supersampling, which
/// applies to the scene as a whole. Per output pixel the shaders execute SupersampleFactor² scene
/// evaluations feeding one stored value.
///
/// The scene is divided into eight horizontal scissor bands per frame, each submitted and flushed
/// separately, so cancellation is honoured at any band boundary instead of only between whole
/// frames. The frame image is independent of the band split: a band covering rows [y0, y1) produces
/// exactly what the same rows of an unsplit draw produce.
///
/// At most FramesInFlight frames are outstanding; a frame retires once its 1x1 synchronisation
/// readback can be mapped, and its timestamp queries are read at that point.
///
/// query scope           covers
///   start .. afterScene   raymarch scene bands at 5120x2880
///   afterScene .. end     resolve to 2560x1440
///   start .. end          one whole frame
/// </summary>
public sealed class GpuRaymarchBenchmark : IGpuRaymarchBenchmark
{
    /// <summary>
    /// Final image size written by the resolve pass; the internal scene size and the preview ratio
    /// are both derived from these values.
    /// </summary>
    public const int OutputWidth = 2560;
    public const int OutputHeight = 1440;

    /// <summary>
    /// Linear supersampling ratio: each output pixel averages 2x2 = 4 scene texels, which the
    /// result reports as SamplesPerPixel.
    /// </summary>
    public const int SupersampleFactor = 2;

    /// <summary>Scene is rendered internally at OutputWidth*SupersampleFactor.</summary>
    public const int InternalWidth = OutputWidth * SupersampleFactor;
    public const int InternalHeight = OutputHeight * SupersampleFactor;

    /// <summary>Frames per measured pass (manual: 60).</summary>
    public const int FramesPerPass = 60;

    /// <summary>Counted passes (manual: 5); the median of their per-frame means scores the run.</summary>
    public const int ScoredPasses = 5;

    /// <summary>
    /// Frames in the fixed workload the score describes. Score arithmetic uses this throughout, never a
    /// frame count derived from whichever window a rate was measured over.
    /// </summary>
    public const int WorkloadFrames = FramesPerPass * ScoredPasses;

    /// <summary>Shortest warmup; stability is expressed relative to the end of this grace.</summary>
    public static readonly TimeSpan MinimumWarmUp = TimeSpan.FromSeconds(30);

    /// <summary>Longest warmup — a hard cap; the scored workload is bounded separately by <see cref="MaxScoredDuration"/>.</summary>
    public static readonly TimeSpan MaximumWarmUp = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Once warmup sees a pass mean drop by more than StepChangeFraction, the stability test is
    /// held off for this long, so a clock step has time to settle before two passes are compared.
    /// </summary>
    public static readonly TimeSpan SettleAfterStep = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Warmup ends as stable when the last two pass means differ by at most 2% of the earlier one;
    /// for example 50.0 ms then 50.9 ms is a 1.8% change, which ends warmup.
    /// </summary>
    public const double StabilityTolerance = 0.02;
    /// <summary>
    /// A pass mean more than 10% below the previous one counts as a step change; for example 40 ms
    /// after 50 ms is 20% faster and restarts the settle timer.
    /// </summary>
    public const double StepChangeFraction = 0.1;

    /// <summary>Cap on the scored workload; a card whose warmup pace would exceed it is not scored.</summary>
    public static readonly TimeSpan MaxScoredDuration = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Once this many frames are queued, Submit retires the oldest one before it issues the next.
    /// </summary>
    public const int FramesInFlight = 2;

    /// <summary>
    /// SustainedMeanFrameMs averages only the sustained frames that completed within this span
    /// before the last sustained frame.
    /// </summary>
    public static readonly TimeSpan SustainedWindow = TimeSpan.FromSeconds(10);

    /// <summary>How often the preview image is refreshed during the sustained stage.</summary>
    private static readonly TimeSpan PreviewRefreshInterval = TimeSpan.FromSeconds(4);

    /// <summary>Eight separately flushed submission bands per frame (see the class comment).</summary>
    private const int BandsPerFrame = 8;

    /// <summary>Preview image resolution: 1280x720, half the output resolution.</summary>
    private const int PreviewWidth = 1280;
    private const int PreviewHeight = 720;

    /// <summary>
    /// Number of most recent wall-clock frame times averaged into the rolling figure of each
    /// progress report.
    /// </summary>
    private const int RollingWindow = 20;

    /// <summary>Sustained-curve points aggregate frames over at least this many seconds.</summary>
    private const double MinSliceSeconds = 5;

    /// <summary>Per-frame GPU durations are resolved this long before a frame's slot is reused.</summary>
    private const int FrameSlots = FramesInFlight + 1;

    /// <summary>
    /// Pass tags encode the phase: warmup tags count up from 1 and stay below this value, and
    /// scored passes use 1000 to 1004, so completedPasses can be split by tag range.
    /// </summary>
    private const int ScoredTagBase = 1000;
    /// <summary>
    /// Sustained passes count up from here, one tag per pass, so they never share a passTimes entry
    /// with a scored pass.
    /// </summary>
    private const int SustainedTagBase = 2000;

    /// <summary>
    /// Compiled once for each entry point. The cbuffer must match ShaderParameters field for field:
    /// 32 bytes including the padding. VSMain builds its triangle from vertex IDs 0, 1 and 2 alone,
    /// giving clip positions (-1,1), (3,1) and (-1,-3), which cover the whole viewport. PSRaymarch
    /// marches only inside a radius-1.25 bounding sphere, advancing 0.9 of each distance estimate,
    /// and counts a hit once the distance falls below 0.0006 times the ray length. PSResolve
    /// averages ResolveRatio² texels and applies a 1/2.2 gamma.
    /// </summary>
    private const string ShaderSource = """
        cbuffer Params : register(b0)
        {
            float2 Resolution;
            float  Time;
            float  Power;
            int    ResolveRatio;
            float3 Padding;
        };

        Texture2D<float4> SceneTexture : register(t0);

        struct VSOutput { float4 Position : SV_Position; };

        // One oversized triangle covering the whole target — no vertex buffer.
        VSOutput VSMain(uint vertexId : SV_VertexID)
        {
            VSOutput output;
            float2 uv = float2((vertexId << 1) & 2, vertexId & 2);
            output.Position = float4(uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
            return output;
        }

        static const int   MaxRaySteps  = 192;
        static const int   ShadowSteps  = 48;
        static const int   FractalIters = 10;
        static const float HitEpsilon   = 0.0006;

        float Mandelbulb(float3 position, out float orbitTrap)
        {
            float3 z = position;
            float dr = 1.0;
            float r = 0.0;
            orbitTrap = 1e10;

            [loop]
            for (int i = 0; i < FractalIters; i++)
            {
                r = length(z);
                if (r > 2.0) break;
                orbitTrap = min(orbitTrap, r);

                float theta = acos(clamp(z.z / max(r, 1e-6), -1.0, 1.0));
                float phi = atan2(z.y, z.x);
                dr = pow(r, Power - 1.0) * Power * dr + 1.0;

                float zr = pow(r, Power);
                theta *= Power;
                phi *= Power;
                z = zr * float3(sin(theta) * cos(phi), sin(phi) * sin(theta), cos(theta)) + position;
            }
            return 0.5 * log(max(r, 1e-6)) * r / dr;
        }

        float SceneDistance(float3 p)
        {
            float unusedTrap;
            return Mandelbulb(p, unusedTrap);
        }

        float3 SurfaceNormal(float3 p)
        {
            const float2 k = float2(1.0, -1.0);
            const float h = 0.0005;
            return normalize(k.xyy * SceneDistance(p + k.xyy * h) +
                             k.yyx * SceneDistance(p + k.yyx * h) +
                             k.yxy * SceneDistance(p + k.yxy * h) +
                             k.xxx * SceneDistance(p + k.xxx * h));
        }

        float SoftShadow(float3 origin, float3 direction, float hardness)
        {
            float shade = 1.0;
            float t = 0.01;
            [loop]
            for (int i = 0; i < ShadowSteps; i++)
            {
                float d = SceneDistance(origin + direction * t);
                shade = min(shade, hardness * d / t);
                t += clamp(d, 0.005, 0.25);
                if (shade < 0.001 || t > 4.0) break;
            }
            return saturate(shade);
        }

        float AmbientOcclusion(float3 p, float3 n)
        {
            float occlusion = 0.0;
            float weight = 1.0;
            [unroll]
            for (int i = 1; i <= 6; i++)
            {
                float dist = 0.02 * i;
                occlusion += (dist - SceneDistance(p + n * dist)) * weight;
                weight *= 0.6;
            }
            return saturate(1.0 - 6.0 * occlusion);
        }

        bool EnterBoundingSphere(float3 ro, float3 rd, out float tNear, out float tFar)
        {
            const float radius = 1.25;
            float b = dot(ro, rd);
            float c = dot(ro, ro) - radius * radius;
            float h = b * b - c;
            tNear = 0.0;
            tFar = 0.0;
            if (h < 0.0) return false;
            h = sqrt(h);
            tNear = max(-b - h, 0.0);
            tFar = -b + h;
            return tFar > 0.0;
        }

        float4 PSRaymarch(VSOutput input) : SV_Target
        {
            float2 uv = (input.Position.xy - 0.5 * Resolution) / Resolution.y;
            uv.y = -uv.y;

            float orbit = Time * 0.35;
            float3 ro = float3(2.6 * sin(orbit), 0.6 + 0.3 * sin(Time * 0.21), 2.6 * cos(orbit));
            float3 forward = normalize(-ro);
            float3 right = normalize(cross(float3(0.0, 1.0, 0.0), forward));
            float3 up = cross(forward, right);
            float3 rd = normalize(forward * 1.6 + right * uv.x + up * uv.y);

            float3 background = lerp(float3(0.04, 0.02, 0.03), float3(0.18, 0.05, 0.09), saturate(uv.y + 0.5));

            float tNear, tFar;
            if (!EnterBoundingSphere(ro, rd, tNear, tFar)) return float4(background, 1.0);

            float t = tNear;
            float trap = 0.0;
            bool hit = false;
            [loop]
            for (int i = 0; i < MaxRaySteps; i++)
            {
                float d = Mandelbulb(ro + rd * t, trap);
                if (d < HitEpsilon * t) { hit = true; break; }
                t += d * 0.9;
                if (t > tFar) break;
            }
            if (!hit) return float4(background, 1.0);

            float3 p = ro + rd * t;
            float3 n = SurfaceNormal(p);
            float3 lightDir = normalize(float3(0.6, 0.8, -0.4));
            float diffuse = saturate(dot(n, lightDir));
            float shadow = SoftShadow(p + n * 0.002, lightDir, 12.0);
            float ao = AmbientOcclusion(p, n);
            float specular = pow(saturate(dot(n, normalize(lightDir - rd))), 48.0) * shadow;

            float3 albedo = lerp(float3(0.84, 0.09, 0.29), float3(0.0, 0.66, 0.74), saturate(trap * 1.2 - 0.3));
            float3 color = albedo * (0.12 * ao + diffuse * shadow * 1.1) + specular * 0.6;
            color = lerp(color, background, saturate((t - 2.0) * 0.15));
            return float4(color, 1.0);
        }

        // Box-filters ResolveRatio x ResolveRatio scene samples into one output pixel.
        float4 PSResolve(VSOutput input) : SV_Target
        {
            int2 origin = int2(input.Position.xy) * ResolveRatio;
            float3 sum = 0.0;
            [loop]
            for (int y = 0; y < ResolveRatio; y++)
            {
                [loop]
                for (int x = 0; x < ResolveRatio; x++)
                    sum += SceneTexture.Load(int3(origin + int2(x, y), 0)).rgb;
            }
            float3 color = sum / (ResolveRatio * ResolveRatio);
            return float4(pow(saturate(color), 1.0 / 2.2), 1.0);
        }
        """;

    /// <summary>
    /// Runs the blocking benchmark on a dedicated long-running thread so the caller's thread stays
    /// free. The token also goes to StartNew, so a token that is already cancelled yields a
    /// cancelled task and Run never starts.
    /// </summary>
    public Task<GpuRaymarchRunResult> RunAsync(
        TimeSpan totalDuration,
        IProgress<GpuRenderProgress>? progress,
        Action<System.Windows.Media.Imaging.BitmapSource>? previewReady,
        CancellationToken cancellationToken,
        Func<GpuTelemetryReading?>? fallbackTelemetry = null)
    {
        return Task.Factory.StartNew(
            () => Run(totalDuration, progress, previewReady, fallbackTelemetry, cancellationToken),
            cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Cancellation surfaces as OperationCanceledException from Renderer.Submit between scene
    /// bands. It is not caught here, so a cancelled run returns no result, and the using
    /// declarations release the device, telemetry thread and adapter as the exception unwinds.
    /// </summary>
    private static GpuRaymarchRunResult Run(
        TimeSpan totalDuration,
        IProgress<GpuRenderProgress>? progress,
        Action<System.Windows.Media.Imaging.BitmapSource>? previewReady,
        Func<GpuTelemetryReading?>? fallbackTelemetry,
        CancellationToken cancellationToken)
    {
        // One clock serves the whole run: telemetry timestamps, sustained completion times, the
        // totalDuration limit and the reported TotalSeconds all read it.
        var clock = Stopwatch.StartNew();
        progress?.Report(new GpuRenderProgress { Stage = GpuBenchmarkStage.Initializing });
        // Power state is read before any GPU work and again just before returning, so the result
        // carries both readings.
        var powerAtStart = PowerStatusReader.Read();

        // The factory and adapter in the returned entry are disposed at the end of Run by the
        // using declarations below.
        var adapterEntry = GpuAdapterLocator.OpenHighPerformanceAdapter()
            ?? throw new InvalidOperationException(
                "No hardware graphics adapter was found — the GPU test needs a Direct3D 11 capable GPU.");
        using var factory = adapterEntry.factory;
        using var adapter = adapterEntry.adapter;
        var adapterDescription = adapter.Description1;
        // Opened with the adapter's PCI identifiers. When it yields null, the caller's fallback
        // becomes the telemetry source, and when both are null no sampling thread starts.
        using var nvml = NvmlReader.TryOpen(
            (int)adapterDescription.VendorId, (int)adapterDescription.DeviceId,
            (int)adapterDescription.SubsystemId);
        using var telemetry = new TelemetryRecorder(
            nvml is not null ? nvml.Read : fallbackTelemetry, clock);
        using var renderer = new Renderer(adapter);
        // The pipeline shares the run clock, so the completion times it passes to Retired lie on
        // the same timeline as clock.Elapsed.
        var pipeline = new FramePipeline(renderer, clock);
        var rolling = new Queue<double>(RollingWindow);
        var stage = GpuBenchmarkStage.WarmUp;
        // stageFrames counts progress reports within the current stage. stageTotal is the expected
        // count shown beside it, and it stays zero in warmup and sustained, where no fixed count
        // exists.
        int stageFrames = 0, stageTotal = 0;

        // Per-tag running totals as (summed wall ms, frames retired, failed). Any frame without a
        // wall time marks its pass failed, so that pass never becomes a completed pass.
        var passTimes = new Dictionary<int, (double WallMs, int Frames, bool Failed)>();
        // Pass means in retirement order for all three phases; they are told apart only by tag
        // range.
        var completedPasses = new List<(int Tag, double Mean)>();
        var warmLog = new List<GpuFrameTiming>();
        var scoredLog = new List<GpuFrameTiming>();
        // Every sustained frame that has a wall time, stored as its completion time in seconds on
        // the run clock.
        var sustainedTimes = new List<(double EndedSeconds, double WallMs)>();
        // Display curve: one point per slice of at least MinSliceSeconds, with the slice's start
        // second, mean frame ms and frame count.
        var curve = new List<(double FromSeconds, double MeanMs, int Frames)>();
        double sliceStart = 0, sliceSum = 0;
        int sliceFrames = 0;
        // Zero means not yet set, so only the first retired frame writes it.
        double firstFrameMs = 0;

        // Every retired frame becomes one progress report, in frame order; the rolling FPS figure is
        // measured here, from GPU frame completion.
        pipeline.Retired = (frame, tag, completedAtMs) =>
        {
            // Set from the first retired frame as CPU time spent issuing it plus the blocking wait
            // at its retirement, not from a GPU timestamp.
            if (firstFrameMs == 0) firstFrameMs = frame.SubmitMs + frame.WaitMs;
            // WallMs is NaN for the first frame after each baseline reset, which includes the very
            // first warmup frame, the first sustained frame and the first frame after each preview
            // refresh.
            var wall = !double.IsNaN(frame.WallMs);
            var agg = passTimes.TryGetValue(tag, out var a) ? a : (0.0, 0, false);
            // A frame without a wall time still counts toward the pass's frame total but adds no
            // time and sets the failed flag.
            agg = wall ? (agg.Item1 + frame.WallMs, agg.Item2 + 1, agg.Item3) : (agg.Item1, agg.Item2 + 1, true);
            passTimes[tag] = agg;
            // A pass completes when its last frame index retires and all FramesPerPass frames had
            // wall times; for example 60 frames summing 3000 ms give a mean of 50 ms. A pass
            // stopped early never submits index 59, so it adds nothing here.
            if (frame.FrameIndex == FramesPerPass - 1 && agg.Item2 == FramesPerPass && !agg.Item3)
                completedPasses.Add((tag, agg.Item1 / FramesPerPass));

            if (tag < ScoredTagBase)
            {
                // The warmup log is capped at 6000 frames, which is 100 passes of 60; later warmup
                // frames still update passTimes but are not logged.
                if (warmLog.Count < 6000) warmLog.Add(frame);
            }
            else if (tag < SustainedTagBase)
            {
                // Every scored frame is kept; 300 summaries are small.
                scoredLog.Add(frame);
            }
            else if (wall)
            {
                // The sustained log KEEPS EVERY FRAME — timestamped by when it completed, never
                // averaged at write time; the chart curve aggregates only for display.
                var endedSeconds = completedAtMs / 1000.0;
                // Sustained frames without a wall time are skipped here entirely, so they reach
                // neither this list nor the curve.
                sustainedTimes.Add((endedSeconds, frame.WallMs));
                // A slice opens at the first frame after the previous slice closed, and it closes
                // at the first frame ending at least MinSliceSeconds later; for example frames
                // ending from 12.0 s through 17.1 s close a slice recorded as starting at 12.0.
                if (sliceFrames == 0) sliceStart = endedSeconds;
                sliceSum += frame.WallMs;
                sliceFrames++;
                if (endedSeconds - sliceStart >= MinSliceSeconds)
                {
                    curve.Add((Math.Round(sliceStart, 1), Math.Round(sliceSum / sliceFrames, 2), sliceFrames));
                    sliceSum = 0;
                    sliceFrames = 0;
                }
            }

            // Only frames with a wall time enter the rolling window, and the oldest value is
            // dropped once it holds more than RollingWindow values.
            if (wall) { rolling.Enqueue(frame.WallMs); if (rolling.Count > RollingWindow) rolling.Dequeue(); }
            // Runs on the benchmark thread inside RetireOldest, so the IProgress implementation
            // decides where the report is handled. Stage and counters are the values current when
            // the frame retires, not when it was submitted.
            progress?.Report(new GpuRenderProgress
            {
                Stage = stage, FramesDone = ++stageFrames, FramesInStage = stageTotal,
                LastFrameMs = wall ? frame.WallMs : 0,
                RollingFrameMs = rolling.Count > 0 ? rolling.Average() : 0,
                ElapsedSeconds = clock.Elapsed.TotalSeconds,
            });
        };

        // ---- warmup: 30 s minimum grace, then measured growth-flattening relative to that grace ----
        telemetry.Stage = GpuBenchmarkStage.WarmUp;
        // Warmup has its own clock, so its limits count from here rather than from device creation
        // and shader compilation.
        var warmClock = Stopwatch.StartNew();
        // Stays "max" unless the stability test breaks the loop; reaching the time cap or an
        // interrupted pass both leave it as "max".
        var warmUpEnd = "max";
        int warmPass = 0;
        // Starting at zero means that without a detected step the settle wait is long over by the
        // time the 30 s minimum passes.
        TimeSpan stepKickedAt = TimeSpan.Zero;
        while (true)
        {
            warmPass++;
            // The stop callback ends a pass between frames once the cap is reached; a partial pass
            // returns false and ends warmup.
            if (!SubmitPass(pipeline, warmPass, cancellationToken, () => warmClock.Elapsed >= MaximumWarmUp))
                break;
            if (warmClock.Elapsed >= MaximumWarmUp) break;
            // The pass just submitted still has up to FramesInFlight frames unretired, so its mean
            // is not in this list yet and the comparison works on earlier passes.
            var means = completedPasses.Where(p => p.Tag < ScoredTagBase).Select(p => p.Mean).ToList();
            // Example: a mean of 44 ms after 50 ms is below 50 × 0.9 = 45, so the settle timer
            // restarts at the current warmup time.
            if (means.Count >= 2 && means[^1] < means[^2] * (1 - StepChangeFraction))
                stepKickedAt = warmClock.Elapsed;
            if (warmClock.Elapsed < MinimumWarmUp) continue;
            // Checked only after the minimum grace, so an early step change can still hold warmup
            // past 30 s by up to SettleAfterStep.
            if (warmClock.Elapsed - stepKickedAt < SettleAfterStep) continue;
            // The relative change is measured against the earlier of the two means; for example
            // 50.0 then 49.2 gives 0.8 / 50 = 1.6%, within tolerance.
            if (means.Count >= 2 && Math.Abs(means[^1] - means[^2]) / means[^2] <= StabilityTolerance)
            {
                warmUpEnd = "stable";
                break;
            }
        }

        var warmUpSeconds = warmClock.Elapsed.TotalSeconds;
        var allPasses = completedPasses.Where(p => p.Tag < ScoredTagBase).Select(p => Math.Round(p.Mean, 3)).ToList();
        // The scored pace estimate uses the latest completed warmup pass mean, then falls back to
        // the mean of up to the last 60 timed warmup frames, then to double.MaxValue when warmup
        // timed nothing.
        var warmFrames = warmLog.Where(f => !double.IsNaN(f.WallMs)).ToList();
        // The scored workload's pace is estimated from what warmup measured. A card slow enough that
        // the WorkloadFrames-frame workload would exceed MaxScoredDuration is NOT scored.
        var probeMean = allPasses.Count > 0 ? allPasses[^1]
            : warmFrames.Count > 0 ? warmFrames.TakeLast(FramesPerPass).Average(f => f.WallMs)
            : double.MaxValue;

        bool completed = true;
        string? reason = null;
        // Example: a 400 ms pace times 300 frames is exactly 120 000 ms, which is not over the
        // cap, so it is scored; 401 ms is not. A double.MaxValue pace overflows to infinity and
        // also exceeds the cap.
        if (probeMean * WorkloadFrames > MaxScoredDuration.TotalMilliseconds)
        {
            completed = false;
            reason = $"too-slow: ~{probeMean:0} ms/frame, the {WorkloadFrames}-frame workload would take longer than {MaxScoredDuration.TotalSeconds:0} s";
            // Retires the warmup frames still in flight, so their timings are recorded before
            // results are read.
            pipeline.Drain();
        }
        else
        {
            stage = GpuBenchmarkStage.Measuring;
            telemetry.Stage = GpuBenchmarkStage.Measuring;
            stageFrames = 0;
            stageTotal = WorkloadFrames;
            // One complete pass at a time, WorkloadFrames total. The wall clock still caps a
            // slower-than-estimated card between frames.
            var scoredClock = Stopwatch.StartNew();
            // The loop stops after the first pass that hits the time cap, so later passes are
            // never submitted.
            for (int pass = 0; pass < ScoredPasses && completed; pass++)
                if (!SubmitPass(pipeline, ScoredTagBase + pass, cancellationToken, () => scoredClock.Elapsed >= MaxScoredDuration))
                {
                    completed = false;
                    reason = $"timeout: the scored workload passed {MaxScoredDuration.TotalSeconds:0} s";
                }
            // Retires the last scored frames; without this, up to FramesInFlight of them would be
            // missing from scoredLog and the final pass would not complete.
            pipeline.Drain();
        }
        // Scored pass means only. A count below ScoredPasses, for example 4 of 5, means a pass had
        // an untimed frame or never finished, and the run is marked broken.
        var passFrameMs = completedPasses.Where(p => p.Tag >= ScoredTagBase && p.Tag < SustainedTagBase).Select(p => p.Mean).ToList();
        // A pass only counts when all FramesPerPass frames were timed; fewer counted passes than
        // ScoredPasses means some frame of the scored workload went unmeasured.
        if (completed && passFrameMs.Count != ScoredPasses)
        {
            completed = false;
            reason = $"broken: {passFrameMs.Count} of {ScoredPasses} passes were timed without a gap";
        }
        // Captured after the drain, so it shows the last rendered scene and runs outside every
        // timed pass.
        TryPublishPreview(renderer, previewReady);

        // ---- sustained load at exactly the measured cadence ----
        int sustainedTag = SustainedTagBase;
        // The sustained phase runs only after a valid score; incomplete runs go straight to the
        // result.
        if (completed)
        {
            stage = GpuBenchmarkStage.Sustained;
            telemetry.Stage = GpuBenchmarkStage.Sustained;
            stageFrames = 0; stageTotal = 0;
            // The first sustained frame gets no wall time, so the gap since the scored phase is
            // never counted as a frame.
            pipeline.ResetBaseline();
            var lastPreview = clock.Elapsed;
            // totalDuration is measured on the run clock, so the sustained phase only gets what
            // remains after startup, warmup and scoring.
            while (clock.Elapsed < totalDuration)
            {
                // The return value is ignored; the same time condition ends this loop, and every
                // call uses a fresh tag.
                SubmitPass(pipeline, sustainedTag++, cancellationToken, () => clock.Elapsed >= totalDuration);
                // The drain empties the pipeline before the preview pass reuses the constant
                // buffer and scene texture, and the reset keeps the preview time out of the next
                // frame's wall time.
                if (clock.Elapsed - lastPreview >= PreviewRefreshInterval && clock.Elapsed < totalDuration)
                {
                    pipeline.Drain();
                    // The preview copy and its readback are a load gap, never a frame measurement.
                    TryPublishPreview(renderer, previewReady);
                    pipeline.ResetBaseline();
                    lastPreview = clock.Elapsed;
                }
            }
            pipeline.Drain();
        }

        // Adds the last slice even if it is shorter than MinSliceSeconds, so no sustained frame is
        // left out of the curve.
        if (sliceFrames > 0) curve.Add((Math.Round(sliceStart, 1), Math.Round(sliceSum / sliceFrames, 2), sliceFrames));

        // Joins the sampling thread for up to two seconds and returns a copy of what it collected.
        var samples = telemetry.Stop();
        // The score's frame mean is strictly the median of the counted passes: no warmup frame and
        // nothing else in it. The per-pass spread shows how much the frame time moved between passes.
        var measuredMean = completed ? Median(passFrameMs) : 0;
        // Only scored frames with a wall time; the first scored frame normally has one because no
        // baseline reset happens between warmup and scoring.
        var measured = scoredLog.Where(f => !double.IsNaN(f.WallMs)).ToList();
        var measuredGpu = scoredLog.Where(f => f.GpuMs is not null).ToList();

        var result = new GpuRaymarchRunResult
        {
            AdapterName = adapterDescription.Description.Trim(),
            DedicatedVideoMemoryGB = Math.Round(adapterDescription.DedicatedVideoMemory / 1024d / 1024 / 1024, 1),
            AdapterVendorId = adapterDescription.VendorId,
            AdapterDeviceId = adapterDescription.DeviceId,
            AdapterSubsystemId = adapterDescription.SubsystemId,
            AdapterRevision = adapterDescription.Revision,
            AdapterLuid = $"{adapterDescription.Luid.HighPart:X8}:{adapterDescription.Luid.LowPart:X8}",
            DriverVersion = ReadDriverVersion(adapter),
            FeatureLevel = renderer.FeatureLevel.ToString(),
            OutputWidth = OutputWidth, OutputHeight = OutputHeight,
            InternalWidth = InternalWidth, InternalHeight = InternalHeight,
            SamplesPerPixel = SupersampleFactor * SupersampleFactor,
            DeviceCreateMs = renderer.DeviceCreateMs,
            ShaderCompileMs = renderer.ShaderCompileMs,
            FirstFrameMs = Math.Round(firstFrameMs, 2),
            WarmUpFrames = warmLog.Count,
            WarmUpSeconds = Math.Round(warmUpSeconds, 2),
            WarmUpEndedBy = warmUpEnd,
            WarmUpPassFrameMs = allPasses,
            WarmUpFrameLog = warmLog,
            Complete = completed,
            IncompleteReason = reason,
            PassFrameMs = passFrameMs.Select(p => Math.Round(p, 3)).ToList(),
            MedianPassFrameMs = Math.Round(measuredMean, 3),
            PassSpreadPercent = completed ? Math.Round(SpreadPercent(passFrameMs), 2) : 0,
            MeasuredFrameLog = scoredLog,
            MeasuredFrameTimesMs = measured.Select(f => f.WallMs).ToList(),
            MeasuredTotalMs = measured.Sum(f => f.WallMs),
            // The workload size the score used.
            WorkloadFrames = WorkloadFrames,
            TimestampsSupported = renderer.TimestampsSupported,
            GpuTimerFrequencyHz = renderer.TimerFrequencyHz,
        };
        // Mean GPU bracket time over the scored frames whose timestamps were readable; null when
        // none were.
        result.TimestampMeanFrameMs = measuredGpu.Count > 0
            ? Math.Round(measuredGpu.Average(f => f.GpuMs!.Value), 3) : null;
        // Set only when every scored frame has both a GPU time and a wall time; for example 290 ms
        // of GPU time over 300 ms of wall time gives 0.967.
        result.GpuBusyShare = measuredGpu.Count == scoredLog.Count && measured.Count == scoredLog.Count && scoredLog.Count > 0
            ? Math.Round(measuredGpu.Sum(f => f.GpuMs!.Value) / measured.Sum(f => f.WallMs), 3) : null;
        // If the last sustained frame ended at 95.0 s, frames ending at or after 85.0 s are
        // averaged.
        result.SustainedMeanFrameMs = sustainedTimes.Count > 0
            ? sustainedTimes.Where(f => f.EndedSeconds
                >= sustainedTimes[^1].EndedSeconds - SustainedWindow.TotalSeconds).Average(f => f.WallMs) : null;
        result.SustainedFrames = sustainedTimes.Count;
        result.SustainedCurve = curve;
        result.TotalSeconds = clock.Elapsed.TotalSeconds;
        result.Telemetry = samples;
        // Source of the first sample, or null when none were recorded.
        result.TelemetrySource = samples.FirstOrDefault()?.Reading.Source;
        // Null when NVML was not opened, even when fallback telemetry supplied the samples.
        result.MaxGraphicsClockMHz = nvml?.MaxGraphicsClockMHz;
        result.DefaultPowerLimitWatts = nvml?.DefaultPowerLimitWatts;
        result.MaxPowerLimitWatts = nvml?.MaxPowerLimitWatts;
        result.PowerAtStart = powerAtStart;
        result.PowerAtEnd = PowerStatusReader.Read();
        return result;
    }

    /// <summary>
    /// Submits one pass as a complete, contiguous set of FramesPerPass frames. The stop condition is
    /// checked only between frames, so no frame is ever truncated; returns false when the pass was
    /// stopped before all its frames were submitted.
    /// </summary>
    private static bool SubmitPass(FramePipeline pipeline, int tag, CancellationToken cancellationToken, Func<bool> stop)
    {
        // Frame indices restart at 0 each pass, so the shader's Time runs from 0 to 59/30 ≈ 1.97 s
        // in every pass, and each pass renders the same 60 camera positions.
        for (int frame = 0; frame < FramesPerPass; frame++)
        {
            // Checked before each frame, so true is returned only after all frames were submitted;
            // frames still in flight are not waited for here.
            if (stop()) return false;
            pipeline.Submit(frame, tag, cancellationToken);
        }
        return true;
    }

    /// <summary>
    /// Keeps at most FramesInFlight frames on the GPU and completes them in submission order, crediting
    /// each frame the CPU-side time spent waiting for its slot. Timestamp results are read when the
    /// frame retires, always before the slot's queries and buffers are reused.
    /// </summary>
    private sealed class FramePipeline(Renderer renderer, Stopwatch clock)
    {
        /// <summary>
        /// Outstanding frames in submission order, with the CPU milliseconds spent issuing each
        /// one.
        /// </summary>
        private readonly Queue<(int Slot, int Frame, int Tag, double SubmitMs)> _inFlight = [];
        /// <summary>
        /// Completion time of the previously retired frame; null right after construction or a
        /// ResetBaseline.
        /// </summary>
        private double? _lastCompletionMs;
        /// <summary>
        /// Slots cycle 0, 1, 2. Since at most two frames are outstanding when a new one is issued,
        /// the frame that last used a slot, three submissions back, has always retired before the
        /// slot is reused.
        /// </summary>
        private int _nextSlot;

        /// <summary>
        /// Arguments are the frame's timing record, its pass tag and its completion time in
        /// run-clock milliseconds.
        /// </summary>
        public Action<GpuFrameTiming, int, double>? Retired { get; set; }

        public void Submit(int frameIndex, int tag, CancellationToken cancellationToken)
        {
            // Retiring first, before the new frame is issued, is what holds the outstanding count
            // at FramesInFlight.
            if (_inFlight.Count >= FramesInFlight) RetireOldest();
            var slot = _nextSlot++ % FrameSlots;
            var submitStarted = clock.Elapsed.TotalMilliseconds;
            renderer.Submit(frameIndex, slot, cancellationToken);
            // SubmitMs is CPU time inside renderer.Submit, including the per-band flushes; a frame
            // whose Submit throws is never queued.
            _inFlight.Enqueue((slot, frameIndex, tag, clock.Elapsed.TotalMilliseconds - submitStarted));
        }

        /// <summary>
        /// Blocks until every outstanding frame has retired and been reported, in order.
        /// </summary>
        public void Drain()
        {
            while (_inFlight.Count > 0) RetireOldest();
        }

        /// <summary>A new pass gets its own baseline: a gap spent drawing the preview is not in a frame.</summary>
        public void ResetBaseline() => _lastCompletionMs = null;

        /// <summary>
        /// Frames retire strictly in submission order, so each wait also covers any GPU work queued
        /// ahead of that frame.
        /// </summary>
        private void RetireOldest()
        {
            var (slot, frame, tag, submitMs) = _inFlight.Dequeue();
            var waitStarted = clock.Elapsed.TotalMilliseconds;
            // Blocks until the GPU has finished this frame; the time spent here is reported as the
            // frame's wait.
            renderer.WaitForSlot(slot);
            var waitEnded = clock.Elapsed.TotalMilliseconds;
            // The timestamps are read after the wait and before the slot can be reused, so they
            // belong to this frame.
            var (gpuMs, busyMs) = renderer.ReadTimestamps(slot);
            // Completion-to-completion interval: GPU frame time at steady state. The first frame
            // after a baseline reset has no baseline.
            var wall = _lastCompletionMs is { } baseline ? waitEnded - baseline : double.NaN;
            _lastCompletionMs = waitEnded;
            Retired?.Invoke(
                new GpuFrameTiming(frame, wall, submitMs, waitEnded - waitStarted, gpuMs, busyMs),
                tag, waitEnded);
        }
    }

    /// <summary>Samples temperature/power/clock/utilization in the background, tagged with the current stage.</summary>
    private sealed class TelemetryRecorder : IDisposable
    {
        /// <summary>
        /// Null means nothing is sampled: no thread starts, and Stop returns an empty list.
        /// </summary>
        private readonly Func<GpuTelemetryReading?>? _source;
        private readonly Stopwatch _clock;
        private readonly Thread? _thread;
        private readonly List<GpuTelemetrySample> _samples = [];
        private volatile bool _stop;
        /// <summary>
        /// Written by the run thread and read by the sampling thread without a lock.
        /// </summary>
        private volatile int _stage;

        public TelemetryRecorder(Func<GpuTelemetryReading?>? source, Stopwatch clock)
        {
            _source = source;
            _clock = clock;
            // No source means no thread is started.
            if (source is null) return;
            _thread = new Thread(Loop) { IsBackground = true, Name = "GPU telemetry", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        public GpuBenchmarkStage Stage { get => (GpuBenchmarkStage)_stage; set => _stage = (int)value; }

        private void Loop()
        {
            while (!_stop)
            {
                try
                {
                    // Not null here, because the thread starts only when a source was given.
                    var reading = _source!();
                    if (reading is not null)
                        lock (_samples) _samples.Add(new GpuTelemetrySample(
                            Math.Round(_clock.Elapsed.TotalSeconds, 2), Stage, reading));
                }
                catch
                {
                    // A missed sample is not an error — telemetry is best-effort and labelled.
                }
                // 10 samples per second during warmup and measuring, 1 per second during
                // sustained; a stage change takes effect after the current sleep.
                Thread.Sleep(Stage == GpuBenchmarkStage.Sustained ? 1000 : 100);
            }
        }

        /// <summary>
        /// Waits up to two seconds for the thread, then returns a copy taken under the lock, so
        /// later samples cannot change the returned list.
        /// </summary>
        public IReadOnlyList<GpuTelemetrySample> Stop()
        {
            _stop = true;
            _thread?.Join(2000);
            lock (_samples) return _samples.ToList();
        }

        /// <summary>
        /// Stop may run twice, once explicitly and once here; the second call only rejoins an ended
        /// thread and copies the list again.
        /// </summary>
        public void Dispose() => Stop();
    }

    /// <summary>
    /// All GPU stage logic. Every submitted frame draws the scene at 5120x2880 in eight separately
    /// flushed scissor bands, then box-filters 2x2 on the way down to 2560x1440, then copies one
    /// output pixel into the slot's 1x1 synchronisation staging texture. Mapping that texture is the
    /// only GPU-complete signal the renderer needs — timestamp results and preview capture read a
    /// slot only after it.
    ///
    /// Per slot, one disjoint query brackets the frame with three timestamps: start, after the scene
    /// bands, and after the resolve.
    /// </summary>
    private sealed class Renderer : IDisposable
    {
        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;
        private readonly ID3D11VertexShader _vertexShader;
        private readonly ID3D11PixelShader _raymarchShader, _resolveShader;
        private readonly ID3D11Buffer _parameters;
        private readonly ID3D11RasterizerState _rasterizer;

        private readonly ID3D11Texture2D _sceneTexture;
        private readonly ID3D11RenderTargetView _sceneTarget;
        private readonly ID3D11ShaderResourceView _sceneView;
        private readonly ID3D11Texture2D _outputTexture;
        private readonly ID3D11RenderTargetView _outputTarget;
        /// <summary>
        /// One 1x1 readback texture per frame slot, indexed by slot.
        /// </summary>
        private readonly ID3D11Texture2D[] _syncStaging;
        private readonly ID3D11Texture2D _previewTexture;
        private readonly ID3D11RenderTargetView _previewTarget;
        private readonly ID3D11Texture2D _previewStaging;
        /// <summary>
        /// One query group per slot, all set or all null.
        /// </summary>
        private readonly SlotQueries?[] _queries = new SlotQueries?[FrameSlots];

        public FeatureLevel FeatureLevel { get; }
        public double DeviceCreateMs { get; }
        public double ShaderCompileMs { get; }
        /// <summary>
        /// Slot 0 stands for every slot, because creation either fills all slots or clears them
        /// all.
        /// </summary>
        public bool TimestampsSupported => _queries[0] is not null;
        /// <summary>
        /// Updated on each successful timestamp read; null until one succeeds.
        /// </summary>
        public double? TimerFrequencyHz { get; private set; }

        public Renderer(IDXGIAdapter1 adapter)
        {
            var stopwatch = Stopwatch.StartNew();
            // Only feature levels 11.1 and 11.0 are accepted. DriverType.Unknown is what D3D11
            // requires when an explicit adapter is passed.
            FeatureLevel[] levels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, levels,
                out var device, out var featureLevel, out var context).CheckError();
            _device = device;
            _context = context;
            FeatureLevel = featureLevel;
            DeviceCreateMs = Math.Round(stopwatch.Elapsed.TotalMilliseconds, 1);

            stopwatch.Restart();
            // Each entry point is compiled from the same source; a compile failure throws out of
            // the constructor.
            var vertexByteCode = CompileShader("VSMain", "vs_5_0");
            _vertexShader = _device.CreateVertexShader(vertexByteCode);
            _raymarchShader = _device.CreatePixelShader(CompileShader("PSRaymarch", "ps_5_0"));
            _resolveShader = _device.CreatePixelShader(CompileShader("PSResolve", "ps_5_0"));
            ShaderCompileMs = Math.Round(stopwatch.Elapsed.TotalMilliseconds, 1);

            // Per frame slot, one disjoint+timestamp group covering the whole command list.
            try
            {
                // Creation failure on any slot falls through to the catch, which disposes what was
                // created and leaves every slot null.
                for (int slot = 0; slot < FrameSlots; slot++)
                    _queries[slot] = new SlotQueries(
                        _device.CreateQuery(QueryType.TimestampDisjoint),
                        _device.CreateQuery(QueryType.Timestamp),
                        _device.CreateQuery(QueryType.Timestamp),
                        _device.CreateQuery(QueryType.Timestamp));
            }
            catch (Exception)
            {
                // A driver without timestamp queries still renders; GPU timings are reported as unmeasured.
                for (int slot = 0; slot < FrameSlots; slot++) { _queries[slot]?.Dispose(); _queries[slot] = null; }
            }
            // Sized from ShaderParameters (32 bytes) and written each time with UpdateSubresource,
            // so the CPU never maps it.
            _parameters = _device.CreateBuffer(new BufferDescription
            {
                ByteWidth = (uint)Marshal.SizeOf<ShaderParameters>(),
                BindFlags = BindFlags.ConstantBuffer, Usage = ResourceUsage.Default,
                CPUAccessFlags = CpuAccessFlags.None, MiscFlags = ResourceOptionFlags.None, StructureByteStride = 0,
            });
            // Scissoring is enabled for every draw, so every draw must set a scissor rect first,
            // as Submit and Resolve both do. With no culling, the full-screen triangle draws
            // whatever its winding.
            _rasterizer = _device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid)
                { ScissorEnable = true, DepthClipEnable = true });

            // Half-float scene target, bound as render target for the raymarch and as shader
            // resource for the resolve.
            _sceneTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)InternalWidth, Height = (uint)InternalHeight, MipLevels = 1, ArraySize = 1,
                Format = DxgiFormat.R16G16B16A16_Float, Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None, SampleDescription = new SampleDescription(1, 0),
                MiscFlags = ResourceOptionFlags.None,
            });
            _sceneTarget = _device.CreateRenderTargetView(_sceneTexture);
            _sceneView = _device.CreateShaderResourceView(_sceneTexture);

            // The 8-bit output written by the resolve; gamma has already been applied by the
            // shader.
            _outputTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)OutputWidth, Height = (uint)OutputHeight, MipLevels = 1, ArraySize = 1,
                Format = DxgiFormat.R8G8B8A8_UNorm, Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget, CPUAccessFlags = CpuAccessFlags.None,
                SampleDescription = new SampleDescription(1, 0), MiscFlags = ResourceOptionFlags.None,
            });
            _outputTarget = _device.CreateRenderTargetView(_outputTexture);
            // One 1x1 synchronisation pixel per frame slot; mapped only when the slot's frame retires.
            _syncStaging = Enumerable.Range(0, FrameSlots).Select(_ => _device.CreateTexture2D(new Texture2DDescription
            {
                Width = 1, Height = 1, MipLevels = 1, ArraySize = 1,
                Format = DxgiFormat.R8G8B8A8_UNorm, Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None, CPUAccessFlags = CpuAccessFlags.Read,
                SampleDescription = new SampleDescription(1, 0), MiscFlags = ResourceOptionFlags.None,
            })).ToArray();

            // Preview frame: a later pass over the retained full-precision scene texture, written at
            // PreviewWidth x PreviewHeight and copied to a CPU-readable image. No test frame is
            // re-rendered for it.
            _previewTexture = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = PreviewWidth, Height = PreviewHeight, MipLevels = 1, ArraySize = 1,
                Format = DxgiFormat.B8G8R8A8_UNorm, Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget, CPUAccessFlags = CpuAccessFlags.None,
                SampleDescription = new SampleDescription(1, 0), MiscFlags = ResourceOptionFlags.None,
            });
            // Written only by CapturePreview's resolve and never by a test frame.
            _previewTarget = _device.CreateRenderTargetView(_previewTexture);
            // CPU-readable copy of the preview, mapped in CapturePreview.
            _previewStaging = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = PreviewWidth, Height = PreviewHeight, MipLevels = 1, ArraySize = 1,
                Format = DxgiFormat.B8G8R8A8_UNorm, Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None, CPUAccessFlags = CpuAccessFlags.Read,
                SampleDescription = new SampleDescription(1, 0), MiscFlags = ResourceOptionFlags.None,
            });

            // Constant pipeline state: bound once, never rebound.
            _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            // Submit and Resolve rebind only the render target, viewport, scissor, pixel shader
            // and texture, so this state holds for every draw.
            _context.VSSetShader(_vertexShader);
            _context.RSSetState(_rasterizer);
            _context.PSSetConstantBuffer(0, _parameters);
        }

        /// <summary>
        /// Issues one frame's commands without waiting: scene raymarch bands at the internal resolution,
        /// then the 2x2-box resolve to the output target, then a copy of one output pixel into the
        /// slot's 1x1 synchronisation texture. Each scene band is flushed on its own so cancellation
        /// is honoured between bands.
        /// </summary>
        public void Submit(int frameIndex, int slot, CancellationToken cancellationToken)
        {
            // Null when timestamps are unsupported; the frame still renders without a bracket.
            var q = _queries[slot];
            if (q is not null)
            {
                // The disjoint query is opened before the start timestamp, so all three timestamps
                // fall inside it.
                _context.Begin(q.Disjoint);
                _context.End(q.Start);
            }
            // ---- scene: BandsPerFrame separately-flushed scissored draws ----
            // Each band is the full-screen scene draw clipped to one horizontal stripe; the after-scene
            // timestamp follows the last band, so the scene scope spans every band.
            var constants = new ShaderParameters
            {
                Resolution = new Vector2(InternalWidth, InternalHeight),
                Time = frameIndex / 30f,
                Power = 8f,
                ResolveRatio = SupersampleFactor,
            };
            // Written before the bands, because every band reads the same camera time and
            // resolution.
            _context.UpdateSubresource(ref constants, _parameters);
            _context.OMSetRenderTargets(_sceneTarget);
            _context.RSSetViewport(0f, 0f, InternalWidth, InternalHeight);
            _context.PSSetShader(_raymarchShader);
            // Ceiling-divided so the bands cover the render target with no uncovered row; the last
            // band is clipped to the target height.
            const int bandHeight = (InternalHeight + BandsPerFrame - 1) / BandsPerFrame;
            // With 2880 rows and 8 bands, the ceiling division gives 360 rows per band: rows
            // 0–359, 360–719, up to 2520–2879.
            for (int band = 0; band < BandsPerFrame; band++)
            {
                // Cancellation is honoured between bands, so a stopped run stops within one band
                // instead of one whole frame.
                cancellationToken.ThrowIfCancellationRequested();
                // A cancellation exception from the check above leaves this slot's queries open
                // and the frame unqueued in FramePipeline.
                int y0 = band * bandHeight;
                _context.RSSetScissorRect(0, y0, InternalWidth, Math.Min(bandHeight, InternalHeight - y0));
                // Three vertices produced from SV_VertexID alone; no vertex buffer or input layout
                // is bound.
                _context.Draw(3, 0);
                // Flush hands the band to the GPU without waiting, so the work is already queued
                // before the next cancellation check.
                _context.Flush();
            }
            // Recorded after the last band, so start to afterScene spans all eight bands.
            if (q is not null) _context.End(q.AfterScene);

            // ---- resolve: box-filter 2x2 scene samples down to the output image ----
            Resolve(_outputTarget, OutputWidth, OutputHeight, SupersampleFactor);
            // The end timestamp follows the resolve, and closing the disjoint query ends the
            // slot's bracket.
            if (q is not null) { _context.End(q.End); _context.End(q.Disjoint); }

            // ---- readback of this slot's synchronisation pixel ----
            _context.CopySubresourceRegion(_syncStaging[slot], 0, 0, 0, 0, _outputTexture, 0,
                new Box(0, 0, 0, 1, 1, 1));
            // Sends the resolve and the one-pixel copy to the GPU. The copy reads output texel
            // (0,0), which the resolve writes, so mapping that copy waits on the whole frame.
            _context.Flush();
        }

        /// <summary>Blocks until the slot's frame has completed, by mapping its synchronisation pixel.</summary>
        public void WaitForSlot(int slot)
        {
            // A read map without flags blocks until the GPU has finished the copy into this
            // texture. The pixel value itself is never used; it is unmapped at once.
            _context.Map(_syncStaging[slot], 0, MapMode.Read, MapFlags.None);
            _context.Unmap(_syncStaging[slot], 0);
        }

        /// <summary>Returns (overall GPU busy for a frame, scene portion), null when unmeasured.</summary>
        public (double? GpuMs, double? ShaderMs) ReadTimestamps(int slot)
        {
            // Meant to be called only after WaitForSlot for the same slot.
            var q = _queries[slot];
            if (q is null) return (null, null);
            // The readback guarantees completion, but the driver can still briefly withhold the
            // query result; yield rather than sleep.
            var spin = Stopwatch.StartNew();
            QueryDataTimestampDisjoint disjoint;
            // Spins on the disjoint query only; once it is available, the three timestamps are
            // read without waiting.
            while (!_context.GetData(q.Disjoint, AsyncGetDataFlags.None, out disjoint))
            {
                // If the result does not appear within 50 ms, the frame's GPU times are reported
                // as unmeasured.
                if (spin.ElapsedMilliseconds > 50) return (null, null);
                Thread.Yield();
            }
            // A disjoint interval means the timestamp counter was unreliable during the bracket,
            // so the results are discarded.
            if (disjoint.Disjoint || disjoint.Frequency == 0) return (null, null);
            // Any timestamp that is not ready, or out of order, yields null for both values rather
            // than a wrapped unsigned difference.
            if (!_context.GetData<ulong>(q.Start, AsyncGetDataFlags.None, out var start)
                || !_context.GetData<ulong>(q.AfterScene, AsyncGetDataFlags.None, out var afterScene)
                || !_context.GetData<ulong>(q.End, AsyncGetDataFlags.None, out var end)
                || end < start || afterScene < start) return (null, null);

            TimerFrequencyHz = disjoint.Frequency;
            // Example: at a 1 GHz frequency one tick is 1e-6 ms, so 16 000 000 ticks between start
            // and end give 16 ms.
            var toMs = 1000.0 / disjoint.Frequency;
            // The whole bracket (start .. end) is the frame's GPU busy time; start .. afterScene is
            // the scene bands' share of it.
            return ((end - start) * toMs, (afterScene - start) * toMs);
        }

        /// <summary>
        /// Resolves the already-rendered scene texture down to the 1280x720 preview target and copies
        /// it to CPU-readable staging. It authors no test frame and no timestamp bracket.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource CapturePreview()
        {
            // A ratio of 4 maps 1280x720 onto 5120x2880 exactly, so every scene texel of the last
            // rendered frame is read once. The call also overwrites the constant buffer, which the
            // next Submit rewrites.
            Resolve(_previewTarget, PreviewWidth, PreviewHeight, 4);
            _context.CopyResource(_previewStaging, _previewTexture);

            // Blocks until the copy above has completed.
            var map = _context.Map(_previewStaging, 0, MapMode.Read, MapFlags.None);
            try
            {
                // The mapping's rows are RowPitch apart and the last row is only Width*4 bytes long:
                // copy row by row, exactly Width*4 bytes each.
                var stride = PreviewWidth * 4;
                var pixels = new byte[stride * PreviewHeight];
                // RowPitch can exceed 1280 × 4 = 5120 bytes, so each row is copied separately into
                // a tightly packed buffer with that stride.
                for (int y = 0; y < PreviewHeight; y++)
                    Marshal.Copy(map.DataPointer + (nint)y * (nint)map.RowPitch, pixels, y * stride, stride);
                var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                    PreviewWidth, PreviewHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
                // Freezing lets the bitmap be handed to a thread other than the one that created
                // it.
                bitmap.Freeze();
                return bitmap;
            }
            finally
            {
                // Unmapped even if building the bitmap throws, so the staging texture is never
                // left mapped.
                _context.Unmap(_previewStaging, 0);
            }
        }

        /// <summary>
        /// Issues one box-filter pass sampling the retained scene:
        /// ResolveRatio x ResolveRatio scene texels averaged per output pixel.
        /// </summary>
        private void Resolve(ID3D11RenderTargetView target, int width, int height, int ratio)
        {
            // Time is left at 0 and Power is set even though only PSResolve runs; Resolution and
            // ResolveRatio are what matter here.
            var constants = new ShaderParameters
            {
                Resolution = new Vector2(width, height),
                Power = 8f,
                ResolveRatio = ratio,
            };
            _context.UpdateSubresource(ref constants, _parameters);
            _context.OMSetRenderTargets(target);
            _context.RSSetViewport(0f, 0f, width, height);
            // The scissor must cover the target here, or the last band's rectangle from Submit
            // would still clip the draw.
            _context.RSSetScissorRect(0, 0, width, height);
            _context.PSSetShader(_resolveShader);
            // The scene texture is bound for reading only after the render target has switched
            // away from it.
            _context.PSSetShaderResource(0, _sceneView);
            _context.Draw(3, 0);
            // Unbinding stops the scene texture from being bound for reading while the next frame
            // binds it as the render target.
            _context.PSSetShaderResource(0, null!);
        }

        /// <summary>
        /// Throws with the compiler's error text on failure; the bytes are taken before the finally
        /// disposes both blobs.
        /// </summary>
        private static byte[] CompileShader(string entryPoint, string profile)
        {
            var result = Compiler.Compile(ShaderSource, entryPoint, "WeldavanGpuBenchmark.hlsl",
                profile, out var blob, out var errors);
            try
            {
                if (result.Failure || blob is null)
                {
                    var detail = errors?.AsString() ?? result.ToString();
                    throw new InvalidOperationException($"GPU benchmark shader {entryPoint} failed to compile: {detail}");
                }
                return blob.AsBytes();
            }
            finally
            {
                blob?.Dispose();
                errors?.Dispose();
            }
        }

        /// <summary>
        /// ClearState first unbinds everything from the pipeline, then views are released before
        /// the textures they were created from.
        /// </summary>
        public void Dispose()
        {
            _context.ClearState();
            _context.Flush();
            foreach (var queries in _queries) queries?.Dispose();
            _previewStaging.Dispose();
            _previewTarget.Dispose();
            _previewTexture.Dispose();
            foreach (var stagingTexture in _syncStaging) stagingTexture.Dispose();
            _outputTarget.Dispose();
            _outputTexture.Dispose();
            _sceneView.Dispose();
            _sceneTarget.Dispose();
            _sceneTexture.Dispose();
            _rasterizer.Dispose();
            _parameters.Dispose();
            _resolveShader.Dispose();
            _raymarchShader.Dispose();
            _vertexShader.Dispose();
            _context.Dispose();
            _device.Dispose();
        }

        /// <summary>
        /// One slot's disjoint query and its three timestamps, disposed together.
        /// </summary>
        private sealed record SlotQueries(
            ID3D11Query Disjoint, ID3D11Query Start, ID3D11Query AfterScene, ID3D11Query End) : IDisposable
        {
            public void Dispose()
            {
                Disjoint.Dispose();
                Start.Dispose();
                AfterScene.Dispose();
                End.Dispose();
            }
        }
    }

    /// <summary>Constant-buffer values: camera animation time, fractal power and resolve ratio.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShaderParameters
    {
        /// <summary>
        /// The order and sizes must match the HLSL cbuffer: 8 + 4 + 4 bytes, then 4 + 12.
        /// </summary>
        public Vector2 Resolution;
        public float Time;
        public float Power;
        public int ResolveRatio;
        /// <summary>
        /// Padding fills the struct out to 32 bytes; a D3D11 constant buffer's size must be a
        /// multiple of 16.
        /// </summary>
        public float Padding0, Padding1, Padding2;
    }

    /// <summary>Median of the passes.</summary>
    public static double Median(IReadOnlyList<double> values)
    {
        // An empty list gives 0. For example [50, 52, 51, 49, 53] sorts to middle value 51, while
        // [1, 2, 3, 4] averages its middle two values to 2.5.
        if (values.Count == 0) return 0;
        var ordered = values.OrderBy(v => v).ToList();
        var mid = ordered.Count / 2;
        return ordered.Count % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2;
    }

    /// <summary>
    /// Range as a percentage of the median; for example 49 to 53 with median 51 gives 4 / 51 × 100
    /// ≈ 7.84.
    /// </summary>
    public static double SpreadPercent(IReadOnlyList<double> values)
    {
        var median = Median(values);
        // Fewer than two values, or a median that is not positive, give 0 rather than a division
        // by zero.
        return values.Count < 2 || median <= 0 ? 0 : (values.Max() - values.Min()) / median * 100;
    }

    /// <summary>
    /// Null when the query is not supported or throws, so a missing driver version never stops a
    /// run.
    /// </summary>
    private static string? ReadDriverVersion(IDXGIAdapter1 adapter)
    {
        try
        {
            // DXGI reports the user-mode driver version through the IDXGIDevice interface-support
            // query, packed as four 16-bit parts.
            if (!adapter.CheckInterfaceSupport<IDXGIDevice>(out long version)) return null;
            // Prints the four 16-bit parts from high to low; for example parts 31, 0, 15 and 10
            // print as 31.0.15.10.
            return $"{(version >> 48) & 0xFFFF}.{(version >> 32) & 0xFFFF}.{(version >> 16) & 0xFFFF}.{version & 0xFFFF}";
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The callback runs on the benchmark thread; the bitmap it receives is frozen, so it can be
    /// passed to another thread.
    /// </summary>
    private static void TryPublishPreview(Renderer renderer, Action<System.Windows.Media.Imaging.BitmapSource>? previewReady)
    {
        // Without a callback no preview GPU work is issued at all.
        if (previewReady is null) return;
        // Exceptions from the capture and from the callback are both swallowed here.
        try { previewReady(renderer.CapturePreview()); }
        catch (Exception)
        {
            // A preview failure must never invalidate a finished score; the tile keeps its last image.
        }
    }
}

public interface IGpuRaymarchBenchmark
{
    Task<GpuRaymarchRunResult> RunAsync(
        TimeSpan totalDuration,
        IProgress<GpuRenderProgress>? progress,
        Action<System.Windows.Media.Imaging.BitmapSource>? previewReady,
        CancellationToken cancellationToken,
        Func<GpuTelemetryReading?>? fallbackTelemetry = null);
}
