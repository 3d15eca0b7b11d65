/*
 * Wraps an asynchronous delegate as a WPF command that reports itself disabled while its task is
 * still running, in addition to any caller-supplied predicate.
 */
using System.Windows.Input;

namespace GallaVia.ViewModels;

/// <summary>
/// <see cref="ICommand"/> implementation that runs an asynchronous delegate and prevents
/// re-entry while it is still executing.
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Predicate<object?>? _canExecute;
    /// <summary>
    /// Stays set for the lifetime of the running task; CanExecute returns false while it is true,
    /// which blocks a second concurrent run from bound controls.
    /// </summary>
    private bool _isExecuting;

    /// <summary>
    /// Initializes a new <see cref="AsyncRelayCommand"/>.
    /// </summary>
    /// <param name="execute">Asynchronous delegate to run.</param>
    /// <param name="canExecute">Optional predicate determining whether the command can run.</param>
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    /// <inheritdoc cref="AsyncRelayCommand(Func{Task}, Func{bool})" />
    public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    /// <inheritdoc />
    public async void Execute(object? parameter)
    {
        _isExecuting = true;
        // Forces WPF to requery immediately so bound controls disable as soon as the run begins,
        // without waiting for the next input event.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter).ConfigureAwait(true);
        }
        finally
        {
            // Cleared whether the delegate completes or throws, followed by another requery so
            // controls re-enable.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Forces re-evaluation of <see cref="CanExecute"/>.
    /// </summary>
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
