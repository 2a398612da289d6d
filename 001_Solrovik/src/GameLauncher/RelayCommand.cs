/*
 * Adapts a parameterless action and optional guard into a WPF command, ignoring the parameter;
 * with no guard it is always executable.
 */
using System.Windows.Input;

namespace GameLauncher;

public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    private readonly Action execute = execute;
    private readonly Func<bool>? canExecute = canExecute;
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => execute();
    /// <summary>
    /// Subscribers hear only global CommandManager requeries, never a per-command raise.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
