/*
 * Wraps a parameterless action and an optional predicate as an ICommand, ignoring the command
 * parameter.
 */
using System;
using System.Windows.Input;

namespace EvvoDex.Utils;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// Nothing raises CanExecuteChanged automatically, so call this whenever the predicate's result
    /// may have changed.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
