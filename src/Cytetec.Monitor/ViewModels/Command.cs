/*
 * Wraps two delegates as a bindable command; Execute and CanExecute ignore their parameter, and
 * only Refresh raises CanExecuteChanged, so callers must call it after state changes.
 */
using System.Windows.Input;

namespace Cytetec.Monitor.ViewModels;

/// <summary>Bindable command; Refresh tells the view to ask CanExecute again.</summary>
public sealed class Command(Action execute, Func<bool> canExecute) : ICommand
{
    /// <summary>
    /// Without a predicate, CanExecute always returns true.
    /// </summary>
    public Command(Action execute) : this(execute, static () => true) { }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute();

    public void Execute(object? parameter) => execute();

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
