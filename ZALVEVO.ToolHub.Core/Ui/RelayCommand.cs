/*
 * Wraps delegates as an ICommand in one of two forms, parameterless or parameter-taking, chosen by
 * the constructor. CanExecute and Execute dispatch on that choice, and listeners re-query only
 * when RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace ZALVEVO.ToolHub.Core.Ui;

public sealed class RelayCommand : ICommand
{
    private readonly Action? execute;
    private readonly Func<bool>? canExecute;
    private readonly Action<object?>? executeWithParameter;
    private readonly Func<object?, bool>? canExecuteWithParameter;
    /// <summary>
    /// Set once in the constructor; only the delegate pair that matches this flag is assigned, and
    /// the other pair stays null.
    /// </summary>
    private readonly bool usesParameter;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
        usesParameter = false;
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        executeWithParameter = execute;
        canExecuteWithParameter = canExecute;
        usesParameter = true;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        if (usesParameter)
        {
            // Without a predicate, the command always reports itself enabled.
            return canExecuteWithParameter?.Invoke(parameter) ?? true;
        }

        return canExecute?.Invoke() ?? true;
    }

    public void Execute(object? parameter)
    {
        if (usesParameter)
        {
            executeWithParameter?.Invoke(parameter);
            return;
        }

        execute?.Invoke();
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
