/*
 * Reduces a set of telemetry samples to one summary record. From pulls the reading out of each
 * sample and computes each statistic over only the readings that report that field. It then turns
 * the clock-limit bitmasks into shares and a combined description. Nothing is cached or shared
 * between calls, and an empty input yields null rather than a record full of nulls.
 * GpuRaymarchRunResult calls it with its measurement-stage samples to build the scored summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaVia.Helpers;

namespace GallaVia.Services;

/// <summary>
/// What the GPU was doing across a GpuRaymarch frame pass, derived from the
/// background NVML snapshots that landed in that window.
///
/// Comparisons inside the benchmark gate on pass medians, which are
/// dispatch-side numbers. That keeps them immune to whatever the clocks and the
/// power limiter did, but it also means they cannot see *why* the frame is as
/// slow as it is: a frame can be equally slow because the shader cost more
/// cycles or because it ran at a lower clock. This record answers that question
/// without re-running anything.
///
/// Every field is the same polled read that sits in the per-sample telemetry
/// block, reduced to the window the pass actually occupied: clocks are
/// graphics-domain numbers, power is the board's consumption against its
/// enforced limit, and `ReasonsSeen` says which control stopped the clock
/// rather than inferring one from a falling number.
/// </summary>
public sealed record GpuStageTelemetry
{
    /// <summary>
    /// Counts every reading, including ones where some or all fields were null, so it can exceed
    /// the number of values behind any single mean, bound or share.
    /// </summary>
    public int Samples { get; init; }
    /// <summary>
    /// Means are rounded to one decimal place; minimums and maximums keep the raw reading
    /// unrounded.
    /// </summary>
    public double? MeanClockMHz { get; init; }
    public double? MinClockMHz { get; init; }
    public double? MaxClockMHz { get; init; }
    public double? MeanPowerWatts { get; init; }
    public double? MeanPowerLimitWatts { get; init; }
    public double? MinPowerLimitWatts { get; init; }
    public double? MaxTemperatureCelsius { get; init; }
    public double? MeanUtilizationPercent { get; init; }

    /// <summary>
    /// Fraction of samples reporting a performance state at P0, the state in
    /// which the card is allowed to clock as far as it ever allows.
    /// </summary>
    public double? FullPerformanceShare { get; init; }

    /// <summary>
    /// Fraction of samples with a clock limit reason reporting SwPowerCap. A
    /// non-zero value here is the signal that the power limit, not the shader,
    /// is what this pass is about.
    /// </summary>
    public double? PowerCappedShare { get; init; }

    /// <summary>
    /// Fraction of samples with a clock limit reason reporting one of the
    /// thermal or hardware slowdown reasons.
    /// </summary>
    public double? ThermalLimitedShare { get; init; }

    /// <summary>
    /// Description of the union of all reasons seen, or null when no sample
    /// reported any.
    /// </summary>
    public string? ReasonsSeen { get; init; }

    /// <summary>
    /// Returns null for an empty sequence. The input is enumerated once into a list, so a lazy
    /// query passed in is evaluated only here.
    /// </summary>
    public static GpuStageTelemetry? From(IEnumerable<GpuTelemetrySample> samples)
    {
        var readings = samples.Select(s => s.Reading).ToList();
        if (readings.Count == 0) return null;

        // Drops missing values so each statistic covers only the readings that reported that
        // field; clocks of 1800, null and 1900 give a mean of 1850 over two values, not 1233.3
        // over three.
        static List<double> Present(IEnumerable<double?> values)
            => values.Where(d => d is not null).Select(d => d!.Value).ToList();

        static double? Mean(IEnumerable<double?> values)
        {
            var present = Present(values);
            // An all-null field yields null here instead of letting Average throw on an empty
            // list.
            return present.Count == 0 ? null : Math.Round(present.Average(), 1);
        }

        static double? Min(IEnumerable<double?> values)
        {
            var present = Present(values);
            return present.Count == 0 ? null : present.Min();
        }

        static double? Max(IEnumerable<double?> values)
        {
            var present = Present(values);
            return present.Count == 0 ? null : present.Max();
        }

        // Readings without a reason mask or performance state are left out, so the shares below
        // divide by the readings that reported one, not by Samples.
        var reasons = readings.Where(r => r.ClockLimitReasons is not null).Select(r => r.ClockLimitReasons!.Value).ToList();
        var states = readings.Where(r => r.PerformanceState is not null).Select(r => r.PerformanceState!.Value).ToList();
        // ORs every mask together so a reason seen in any single reading shows up in ReasonsSeen;
        // the seed of zero is returned unchanged for an empty list.
        var unionReasons = reasons.Aggregate(0UL, (a, b) => a | b);

        // A reading counts once if any bit of the mask is set, however many bits are set. For
        // example, 7 readings reporting reasons with 3 of them matching gives 3/7 = 0.4286,
        // rounded to 0.43; with no readings reporting reasons the share is null, not zero.
        double? Share(IReadOnlyList<ulong> rs, ulong mask)
            => rs.Count == 0 ? null : Math.Round((double)rs.Count(r => (r & mask) != 0) / rs.Count, 2);

        const ulong SwCap = 0x04;
        const ulong Thermal = 0xE8;

        // FullPerformanceShare counts readings whose state equals 0 over those reporting a state.
        // ReasonsSeen is null only when no reading carried a mask; readings whose masks are all
        // zero are still passed to DescribeReasons.
        return new GpuStageTelemetry
        {
            Samples = readings.Count,
            MeanClockMHz = Mean(readings.Select(r => r.GraphicsClockMHz)),
            MinClockMHz = Min(readings.Select(r => r.GraphicsClockMHz)),
            MaxClockMHz = Max(readings.Select(r => r.GraphicsClockMHz)),
            MeanPowerWatts = Mean(readings.Select(r => r.PowerWatts)),
            MeanPowerLimitWatts = Mean(readings.Select(r => r.PowerLimitWatts)),
            MinPowerLimitWatts = Min(readings.Select(r => r.PowerLimitWatts)),
            MaxTemperatureCelsius = Max(readings.Select(r => r.TemperatureCelsius)),
            MeanUtilizationPercent = Mean(readings.Select(r => r.UtilizationPercent)),
            FullPerformanceShare = states.Count == 0 ? null : Math.Round((double)states.Count(p => p == 0) / states.Count, 2),
            PowerCappedShare = Share(reasons, SwCap),
            ThermalLimitedShare = Share(reasons, Thermal),
            ReasonsSeen = reasons.Count == 0 ? null : NvmlReader.DescribeReasons(unionReasons),
        };
    }
}
