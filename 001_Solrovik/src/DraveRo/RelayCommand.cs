/*
 * Wraps two delegates as a WPF command, and Execute checks canExecute again, so calling it
 * directly while disabled does nothing.
 */
using System;
using System.Windows.Input;

namespace DraveRo;

internal sealed class RelayCommand : ICommand
{
	private readonly Action execute;

	private readonly Func<bool> canExecute;

	public event EventHandler? CanExecuteChanged
	{
		add
		{
			// Handlers join CommandManager's requery event, so bound controls poll CanExecute
			// again whenever WPF suggests it.
			CommandManager.RequerySuggested += value;
		}
		remove
		{
			CommandManager.RequerySuggested -= value;
		}
	}

	public RelayCommand(Action execute, Func<bool> canExecute)
	{
		this.execute = execute;
		this.canExecute = canExecute;
	}

	public bool CanExecute(object? parameter)
	{
		return canExecute();
	}

	public void Execute(object? parameter)
	{
		if (CanExecute(parameter))
		{
			execute();
		}
	}
}
