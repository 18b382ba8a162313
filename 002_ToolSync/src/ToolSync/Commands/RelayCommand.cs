/*
 * Wraps a parameterless action and an optional guard as a command, ignoring the command parameter;
 * with no guard it can always run.
 */
using System;
using System.Windows.Input;

namespace ToolSync.Commands;

public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public event EventHandler? CanExecuteChanged;
    
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        return _canExecute == null || _canExecute();
    }

    public void Execute(object? parameter)
    {
        _execute();
    }

    public void RaiseCanExecuteChanged()
    {
        // Owners call this when the guard's result may change; nothing else raises it.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
