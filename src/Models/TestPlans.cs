/*
 * Lists the allowed module sequences for paid tests and checks a requested plan against them.
 * StepId and FromStepId convert between modules and progress-step ids. IsAllowedPlan matches a
 * paid test type and a module list against Full or against one of the single-test plans.
 */
namespace GallaVia.Models;

/// <summary>
/// The diagnostic module sequences a paid PC test can request, so a launch can only
/// ask for one of these allowlisted sequences — never an arbitrary list of tests.
/// </summary>
public static class TestPlans
{
    /// <summary>
    /// FromStepId searches only this list, so any module it can return must appear here.
    /// </summary>
    public static readonly IReadOnlyList<TestModule> Full =
    [
        TestModule.CpuBenchmark,
        TestModule.GpuBenchmark,
        TestModule.RamTest,
        TestModule.Display,
        TestModule.Audio,
        TestModule.MicCamera,
        TestModule.Battery,
        TestModule.Input,
    ];

    public static readonly IReadOnlyList<TestModule> DisplayOnly = [TestModule.Display];
    public static readonly IReadOnlyList<TestModule> RamOnly = [TestModule.RamTest];
    public static readonly IReadOnlyList<TestModule> CpuOnly = [TestModule.CpuBenchmark];
    public static readonly IReadOnlyList<TestModule> GpuOnly = [TestModule.GpuBenchmark];

    // Performance is CPU + GPU + RAM.
    public static readonly IReadOnlyList<TestModule> Performance =
        [TestModule.CpuBenchmark, TestModule.GpuBenchmark, TestModule.RamTest];

    public static readonly IReadOnlyList<TestModule> AudioMic =
        [TestModule.Audio, TestModule.MicCamera];

    public static readonly IReadOnlyList<TestModule> BatteryOnly = [TestModule.Battery];
    public static readonly IReadOnlyList<TestModule> InputOnly = [TestModule.Input];

    /// <summary>
    /// IsAllowedPlan accepts a "single" plan only when it matches one of these sets.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyList<TestModule>> SingleTestPlans =
    [
        DisplayOnly,
        RamOnly,
        CpuOnly,
        GpuOnly,
        Performance,
        AudioMic,
        BatteryOnly,
        InputOnly,
    ];

    /// <summary>
    /// The id of a module's progress step.
    /// </summary>
    public static string StepId(TestModule module) => module switch
    {
        TestModule.CpuBenchmark => "cpu",
        TestModule.GpuBenchmark => "gpu",
        TestModule.RamTest => "ram",
        TestModule.Display => "display",
        TestModule.Audio => "audio",
        TestModule.MicCamera => "mic_camera",
        TestModule.Battery => "battery",
        TestModule.Input => "input",
        _ => module.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Casting to nullable makes FirstOrDefault return null, not the first enum value, when no id
    /// matches; a null id also gives null.
    /// </summary>
    public static TestModule? FromStepId(string? id) =>
        Full.Cast<TestModule?>().FirstOrDefault(m => StepId(m!.Value) == id);

    /// <summary>
    /// Whether a (paidTestType, plan) pair is allowlisted here. The plan is compared
    /// as a set against the allowed sequences.
    /// </summary>
    public static bool IsAllowedPlan(string? paidTestType, IEnumerable<TestModule> plan)
    {
        // The set drops order and duplicates, so [RamTest, CpuBenchmark, GpuBenchmark, RamTest]
        // equals Performance. A null plan makes the HashSet constructor throw.
        var requested = new HashSet<TestModule>(plan);
        // "full" needs exactly the eight Full modules and "single" needs one of the listed sets;
        // any other or null type is rejected.
        return paidTestType switch
        {
            "full" => requested.SetEquals(Full),
            "single" => SingleTestPlans.Any(allowed => requested.SetEquals(allowed)),
            _ => false,
        };
    }
}
