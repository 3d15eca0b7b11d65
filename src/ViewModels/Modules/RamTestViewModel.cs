/*
 * Runs the memory test engine with live progress, stores its result and returns the engine's pass
 * flag as the module outcome; cancellation ends the module as not passed instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels.Modules;

public class RamTestViewModel : TestModuleViewModelBase
{
    private readonly IMemoryTestEngine _memoryTestEngine;
    private MemoryTestProgress _progress = new();
    private MemoryTestResult? _result;

    public RamTestViewModel(IMemoryTestEngine memoryTestEngine)
        : base(TestModule.RamTest, "Memory Test", "Pattern write/verify integrity check + throughput")
    {
        _memoryTestEngine = memoryTestEngine;
    }

    public MemoryTestProgress Progress { get => _progress; private set => SetField(ref _progress, value); }
    public MemoryTestResult? Result { get => _result; private set => SetField(ref _result, value); }

    protected override async Task<bool> ExecuteAsync(CancellationToken cancellationToken)
    {
        // Progress<T> captures the synchronization context current when it is created here and
        // posts each report to it.
        var progress = new Progress<MemoryTestProgress>(p => Progress = p);

        try
        {
            Result = await _memoryTestEngine.RunMemoryTestAsync(progress, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught here; any other engine exception propagates out of
            // ExecuteAsync.
            return false;
        }

        return Result.Passed;
    }
}
