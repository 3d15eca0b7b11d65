/*
 * The enumerations that the models, services and view-models share. Values that are persisted as
 * numbers (session store, settings and report files) keep their declared order.
 */
namespace GallaVia.Models;

/// <summary>The test modules a paid plan can hold; TestPlans maps each to its step id.</summary>
public enum TestModule
{
    CpuBenchmark,
    GpuBenchmark,
    RamTest,
    Display,
    Audio,
    MicCamera,
    Battery,
    Input,
}

/// <summary>Where a module stands in a suite run; a new module starts as Pending.</summary>
public enum ModuleStatus
{
    Pending,
    Running,
    Passed,
    Failed,
    Skipped,
    Bypassed,
}

/// <summary>The screen the main window shows.</summary>
public enum AppView
{
    Dashboard,
    TestSuite,
    Result,
    StorageBenchmark,
    ExternalBenchmarkRun,
}

public enum AudioChannel
{
    Left,
    Right,
    Both,
}

public enum CpuBenchmarkPhase
{
    MultiCore,
    SingleCore,
    Sustained,
}

public enum DisplayTestPhase
{
    ColorSweep,
    DeadPixelScan,
    RefreshRate,
    Checklist,
}

public enum KeyboardTestPhase
{
    Typing,
    KeySequence,
    Touchpad,
}

public enum TouchpadEdge
{
    Top,
    Bottom,
    Left,
    Right,
}

/// <summary>Wire names come from BenchmarkUploadBuilder.StatusName.</summary>
public enum BenchmarkResultStatus
{
    Valid,
    Invalid,
    Incomplete,
    Inconsistent,
    SuspectedInstability,
}

/// <summary>Ordered from no data to worst, so the worst drive is the maximum.</summary>
public enum DriveHealthStatus
{
    Unknown,
    Good,
    Caution,
    Bad,
}

public enum DriveHealthIssue
{
    WindowsWarning,
    WindowsUnhealthy,
    FailurePredicted,
    SpareBelowThreshold,
    ReliabilityDegraded,
    ReadOnly,
    BackupFailed,
    Overheated,
    WornOut,
    NearingWearLimit,
    MediaErrors,
    UncorrectedErrors,
}

public enum StorageBenchmarkFailure
{
    NotEnoughSpace,
    AccessDenied,
    WriteProtected,
    DirectIoUnsupported,
    TargetUnavailable,
}

public enum ExternalBenchmarkApp
{
    Geekbench7,
    Cinebench2024,
    Cinebench2026,
}

public enum ExternalTestKind
{
    CpuSingleCore,
    CpuMultiCore,
    Gpu,
}

/// <summary>The setup screen starts on the first value.</summary>
public enum ScreenWasherDuration
{
    QuickClean,
    Standard,
    DeepCycle,
    Continuous,
}

public enum ScreenWasherPattern
{
    Noise,
    ColorCycle,
    GradientSweep,
    UniformitySlides,
}

/// <summary>Sign-in state kept by the auth service.</summary>
public enum AuthState
{
    SignedOut,
    WaitingForBrowser,
    SignedIn,
    Error,
}

/// <summary>One labelled row of a display panel's spec sheet.</summary>
public sealed record DisplaySpecLine(string Label, string Value);
