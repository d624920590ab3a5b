using System;
using System.Windows.Input;

namespace FenteZo.Designer.ViewModels;

/// <summary>
/// WPF implementation of ICommand for allowing binding of button clicks to functions
/// </summary>
/// <param name="execute">Execute Function</param>
/// <param name="canExecute">Optional function for seeing if function can be executed</param>
public class RelayCommand(
	Action<object> execute,
	Func<object, bool>? canExecute = null): ICommand
{
	/// <summary>
	/// Adding an event when all the commands should check if they can be executed or not
	/// </summary>
	public event EventHandler? CanExecuteChanged
	{
		// Forwards to WPF's CommandManager, which raises RequerySuggested on input and focus
		// changes or after RaiseCanExecuteChanged, so all bound controls requery together. The
		// null-forgiving operator in CanExecute and Execute does not stop a null parameter from
		// reaching the delegates.
		add => CommandManager.RequerySuggested += value;
		remove => CommandManager.RequerySuggested -= value;
	}

	/// <summary>
	/// Function for checking if this command can be executed
	/// </summary>
	/// <param name="p">Command parameter</param>
	/// <returns>True when it can be executed, else false</returns>
	public bool CanExecute(object? p) => canExecute?.Invoke(p!) ?? true;

	/// <summary>
	/// Function for executing this command
	/// </summary>
	/// <param name="p">Command Parameter</param>
	public void Execute(object? p) => execute(p!);

	/// <summary>
	/// Raises the can execute changed event
	/// </summary>
	public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();

	/// <summary>
	/// Relay command with no parameters
	/// </summary>
	/// <param name="execute">Execute Function</param>
	/// <param name="canExecute">Optional function if the command can be executed or not</param>
	public RelayCommand(Action execute, Func<bool>? canExecute = null)
		: this(_ => execute(), canExecute is null ? null : _ => canExecute())
	{
	}
}
