/*
 * Holds the settings for one screen-cleaning run and converts the chosen duration into a time
 * limit.
 */
namespace GallaVia.Models;

public class ScreenWasherOptions
{
    /// <summary>
    /// All settings are init-only, so an options object cannot change after it is built.
    /// </summary>
    public ScreenWasherDuration Duration { get; init; }

    /// <summary>Which display to cycle.</summary>
    public int MonitorIndex { get; init; }

    public ScreenWasherPattern StartPattern { get; init; }

    /// <summary>When true, cycles through all patterns. When false, stays on <see cref="StartPattern"/>.</summary>
    public bool AutoCycle { get; init; } = true;

    /// <summary>
    /// Counted in milliseconds, so the default of 200 keeps each color up for a fifth of a second.
    /// </summary>
    public int ColorHoldMs { get; init; } = 200;

    /// <summary>
    /// Returns the time limit, or null for <see cref="ScreenWasherDuration.Continuous"/>
    /// (cycle until the user closes or skips).
    /// </summary>
    public static TimeSpan? ToTimeSpan(ScreenWasherDuration duration) => duration switch
    {
        ScreenWasherDuration.QuickClean => TimeSpan.FromMinutes(5),
        ScreenWasherDuration.Standard => TimeSpan.FromMinutes(15),
        ScreenWasherDuration.DeepCycle => TimeSpan.FromMinutes(30),
        _ => null,
    };
}
