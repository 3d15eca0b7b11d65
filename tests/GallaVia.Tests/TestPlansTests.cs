/*
 * These tests check which test types accept which module sets, and how step ids map to modules.
 * They also check that a session's planned and remaining modules skip ids with no module.
 */
using GallaVia.Models;
using Xunit;

namespace GallaVia.Tests;

public class TestPlansTests
{
    [Fact]
    public void FullAndSinglePlansAreAllowedAndUnknownStepsAreDropped()
    {
        // Reversing the full plan still passes, so the check ignores module order.
        Assert.True(TestPlans.IsAllowedPlan("full", TestPlans.Full.Reverse()));
        Assert.True(TestPlans.IsAllowedPlan("single", [TestModule.RamTest, TestModule.CpuBenchmark, TestModule.GpuBenchmark]));
        Assert.False(TestPlans.IsAllowedPlan("single", [TestModule.CpuBenchmark, TestModule.Display]));
        Assert.False(TestPlans.IsAllowedPlan("full", TestPlans.Performance));
        // A null test type is rejected even for the CPU-only plan.
        Assert.False(TestPlans.IsAllowedPlan(null, TestPlans.CpuOnly));

        Assert.Equal(TestModule.MicCamera, TestPlans.FromStepId(TestPlans.StepId(TestModule.MicCamera)));
        // "storage" has no module, so it maps to null.
        Assert.Null(TestPlans.FromStepId("storage"));

        var session = new BenchmarkSession { PlannedSteps = ["cpu", "storage", "ram"], CompletedSteps = ["cpu"] };
        // The unknown "storage" step is dropped, and "cpu" is completed, so only RAM remains.
        Assert.Equal([TestModule.CpuBenchmark, TestModule.RamTest], session.PlannedModules);
        Assert.Equal([TestModule.RamTest], session.RemainingModules);
    }
}
