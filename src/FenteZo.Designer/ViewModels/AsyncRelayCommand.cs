using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FenteZo.Designer.ViewModels;

/// <summary>
/// An <see cref="System.Windows.Input.ICommand"/> for async delegates. CanExecute is false while the
/// delegate runs, so a second click can't start it again before the first run finished; the command
/// requests a CanExecute re-evaluation when the run starts and when it finishes.
/// </summary>
public class AsyncRelayCommand(
	Func<object?, Task> execute,
	Func<object?, bool>? canExecute = null): ICommand
{
	private readonly Func<object?, Task> _execute = execute;
	private readonly Func<object?, bool>? _canExecute = canExecute;
	private bool _isExecuting;

	/// <summary>
	/// Async relay command with no parameters
	/// </summary>
	/// <param name="execute">Execute Function</param>
	/// <param name="canExecute">Optional function if the command can be executed or not</param>
	public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
		: this(_ => execute(), canExecute is null ? null : _ => canExecute())
	{
	}

	/// <summary>
	/// Adding an event when all the commands should check if they can be executed or not
	/// </summary>
	public event EventHandler? CanExecuteChanged
	{
		add { CommandManager.RequerySuggested += value; }
		remove { CommandManager.RequerySuggested -= value; }
	}

	/// <summary>
	/// Function for checking if this command can be executed
	/// </summary>
	/// <param name="p">Command parameter</param>
	/// <returns>True when it can be executed, else false</returns>
	public bool CanExecute(object? p)
	{
		// The busy flag is checked first, so the command reports false during a run without asking
		// the caller's predicate.
		return !_isExecuting && (_canExecute?.Invoke(p) ?? true);
	}

	/// <summary>
	/// Function for executing this command
	/// </summary>
	/// <param name="p">Command Parameter</param>
	public async void Execute(object? p)
	{
		// Set before the first await so that a click arriving while the delegate runs already sees
		// CanExecute false.
		_isExecuting = true;
		CommandManager.InvalidateRequerySuggested();

		try
		{
			await _execute(p);
		}
		finally
		{
			// Cleared in finally so the command becomes available again even when the delegate
			// throws.
			_isExecuting = false;
			CommandManager.InvalidateRequerySuggested();
		}
	}

	/// <summary>
	/// Executes the command and returns the task of the call, so it can be awaited.
	/// </summary>
	/// <param name="p">Command Parameter</param>
	/// <returns>The async execution task</returns>
	public Task ExecuteAsync(object? p)
	{
		// Calls the delegate directly, without the CanExecute check or the busy flag that Execute
		// applies.
		return _execute(p);
	}
}
