/*
 * Adapts delegates to ICommand. Execute forwards the parameter, and CanExecute calls the
 * parameterless predicate or returns true when there is none. CanExecuteChanged fires only when
 * RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace TOURISTServiceUI.ViewModels;

public class RelayCommand : ICommand
{
    private Func<bool>? _canExecute;
    private readonly Action<object> _execute;

    public RelayCommand(Action<object> execute, Func<bool>? canExecute = null)
    {
        _canExecute = canExecute;
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return _canExecute?.Invoke() ?? true;
    }

    public void Execute(object? parameter)
    {
        _execute(parameter);
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
