/*
 * Wraps an action, and optionally a predicate, as a WPF command; the generic form hands the
 * command parameter to both as a T. Both forms forward CanExecuteChanged subscriptions to
 * CommandManager.RequerySuggested, so the class never raises the event itself.
 */
using System.Windows.Input;

namespace CncController.ViewModels;

/// <summary>ICommand that runs a delegate; CanExecute is re-queried by WPF's CommandManager.</summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate, the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}

/// <summary>ICommand with a typed parameter.</summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Cast(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Cast(parameter));

    /// <summary>
    /// A parameter that is null or not a T becomes default(T), so a mismatched binding reaches the
    /// delegates as default instead of throwing.
    /// </summary>
    private static T? Cast(object? parameter) => parameter is T t ? t : default;
}
