/*
 * Adapts plain delegates to WPF's ICommand so view-models can bind buttons to methods, with an
 * optional predicate controlling whether the command is enabled.
 */
using System.Windows.Input;

namespace GallaVia.ViewModels;

/// <summary>
/// Minimal <see cref="ICommand"/> implementation driven by delegates.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    /// <summary>
    /// Initializes a new <see cref="RelayCommand"/>.
    /// </summary>
    /// <param name="execute">Action to run.</param>
    /// <param name="canExecute">Optional predicate determining whether the command can run.</param>
    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        // A null action fails at construction rather than on first execution; a null predicate
        // means the command is always executable.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Convenience constructor for a command without an argument.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged
    {
        // Subscriptions go to the global CommandManager requery event, so enabled state is
        // re-evaluated on WPF's input-driven requeries, and RaiseCanExecuteChanged invalidates
        // every command, not just this one.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    /// <inheritdoc />
    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>
    /// Forces re-evaluation of <see cref="CanExecute"/>.
    /// </summary>
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
