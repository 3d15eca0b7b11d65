/*
 * Gives every dashboard test module a common run lifecycle. RunAsync wraps the subclass's
 * ExecuteAsync and turns its outcome into a final status. Cancellation takes precedence over a
 * bypass, and a bypass over pass or fail. CompletionSource lets a subclass wait for an outcome
 * that arrives later. ConfirmPass, ConfirmFail, ResolveAsBypassed and a registered cancellation
 * all complete it, and only the first completion counts. Title and subtitle come from translation
 * keys built from the module identifier, with the constructor's text as fallback.
 */
using System.Windows;
using GallaVia.Localization;
using GallaVia.Models;

namespace GallaVia.ViewModels;

/// <summary>
/// Shared shape for every hardware test module on the dashboard. <see cref="RunAsync"/> is awaited
/// so the modules can be chained one after another.
/// </summary>
public abstract class TestModuleViewModelBase : ViewModelBase
{
    private ModuleStatus _status;
    private readonly string _fallbackTitle;
    private readonly string _fallbackSubtitle;
    /// <summary>
    /// Set by either bypass method and read only after ExecuteAsync returns; nothing here clears
    /// it.
    /// </summary>
    private bool _resolvedAsBypassed;

    protected TestModuleViewModelBase(TestModule module, string title, string subtitle)
    {
        Module = module;
        _fallbackTitle = title;
        _fallbackSubtitle = subtitle;

        // Re-translate the card when the interface language changes.
        WeakEventManager<Loc, EventArgs>.AddHandler(Loc.Instance, nameof(Loc.LanguageChanged), (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
        });
    }

    /// <summary>Translation keys follow the module's identity so the view-model stays data-only.</summary>
    public TestModule Module { get; }

    /// <summary>The module's card title in the interface language, falling back to the title given at construction.</summary>
    public string Title => Loc.Has($"Module.{Module}.Title") ? Loc.T($"Module.{Module}.Title") : _fallbackTitle;

    public string Subtitle => Loc.Has($"Module.{Module}.Subtitle") ? Loc.T($"Module.{Module}.Subtitle") : _fallbackSubtitle;

    public ModuleStatus Status { get => _status; protected set => SetField(ref _status, value); }

    /// <summary>
    /// Performs the module's own test. The result is signalled with <see cref="ConfirmPass"/> /
    /// <see cref="ConfirmFail"/> and returned as a bool; the final status is set from it.
    /// </summary>
    public async Task<bool> RunAsync(CancellationToken cancellationToken)
    {
        // A run that is already cancelled never calls ExecuteAsync and reports Skipped.
        if (cancellationToken.IsCancellationRequested)
        {
            Status = ModuleStatus.Skipped;
            return false;
        }

        Status = ModuleStatus.Running;
        bool passed;
        try
        {
            passed = await ExecuteAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled while awaiting; reported as skipped below.
            passed = false;
        }
        catch (Exception)
        {
            // Any other exception counts as a failure rather than escaping RunAsync, so a caller
            // chaining modules still gets a bool back.
            passed = false;
        }

        // Example: ResolveAsBypassed completes with true, so passed is true but the status is
        // Bypassed. A cancellation during the wait completes with false, and the status is
        // Skipped.
        Status = cancellationToken.IsCancellationRequested
            ? ModuleStatus.Skipped
            : _resolvedAsBypassed
                ? ModuleStatus.Bypassed
                : (passed ? ModuleStatus.Passed : ModuleStatus.Failed);
        return passed;
    }

    /// <summary>
    /// Ends the wait with a pass and marks this module as bypassed, so <see cref="RunAsync"/> reports it as Bypassed.
    /// </summary>
    protected void ResolveAsBypassed()
    {
        _resolvedAsBypassed = true;
        // TrySetResult leaves an already completed source unchanged, so whichever helper runs
        // first decides the result.
        CompletionSource.TrySetResult(true);
    }

    /// <summary>Flips the module to Bypassed without running it.</summary>
    public void MarkBypassedWithoutRunning()
    {
        _resolvedAsBypassed = true;
        // Sets the flag as well, so if RunAsync later finishes without cancellation it reports
        // Bypassed.
        Status = ModuleStatus.Bypassed;
    }

    /// <summary>Restores an earlier final status.</summary>
    public void MarkRestored(ModuleStatus status)
    {
        Status = status;
    }

    /// <summary>
    /// Cancelling a pending wait means "skip this module", which is not a pass, so the
    /// module is reported as Skipped by RunAsync instead.
    /// </summary>
    protected void RegisterCancellation(CancellationToken cancellationToken) =>
        cancellationToken.Register(() => CompletionSource.TrySetResult(false));

    protected void ConfirmPass() => CompletionSource.TrySetResult(true);

    protected void ConfirmFail() => CompletionSource.TrySetResult(false);

    protected abstract Task<bool> ExecuteAsync(CancellationToken cancellationToken);

    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting this task from running inline inside the
    /// caller of TrySetResult, such as a command handler or the cancellation callback.
    /// </summary>
    protected readonly TaskCompletionSource<bool> CompletionSource =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
