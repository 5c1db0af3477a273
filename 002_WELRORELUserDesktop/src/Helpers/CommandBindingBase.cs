using System;
using WELROREL.User.Desktop.Adapters;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Base for command bindings declared in XAML. As Freezables, their properties can hold data
/// bindings.
/// </summary>
public abstract class CommandBindingBase : Freezable
{
	public CommandBindingBase()
	{
		// Each instance has one CommandBinding, created once. Subclasses hook its CanExecute and
		// Executed events.
		CommandBinding = new CommandBinding();
	}

	public static readonly DependencyProperty RoutedCommandProperty = DependencyProperty.Register(
		nameof(RoutedCommand),
		typeof(RoutedCommand),
		typeof(CommandBindingBase),
		new PropertyMetadata(null, RoutedCommandPropertyChanged));

	public static readonly DependencyProperty WindowProperty = DependencyProperty.Register(
		nameof(Window),
		typeof(Window),
		typeof(CommandBindingBase),
		new PropertyMetadata(null));

	public RoutedCommand RoutedCommand
	{
		get => (RoutedCommand)GetValue(RoutedCommandProperty);
		set => SetValue(RoutedCommandProperty, value);
	}

	public Window Window
	{
		get => (Window)GetValue(WindowProperty);
		set => SetValue(WindowProperty, value);
	}

	public CommandBinding CommandBinding { get; }
	/// <summary>
	/// Set by Attach and cleared by Detach. When the same binding is attached to several elements,
	/// it holds only the last one.
	/// </summary>
	protected UIElement AttachedElement { get; private set; }

	public void Attach(UIElement element)
	{
		element.CommandBindings.Add(CommandBinding);
		AttachedElement = element;
	}

	public void Detach(UIElement element)
	{
		element.CommandBindings.Remove(CommandBinding);
		AttachedElement = null;
	}

	/// <summary>
	///     Executes the given command and catches any exceptions that may occur.
	/// </summary>
	/// <param name="command">The command to be executed.</param>
	/// <param name="exceptionDialog">
	///     Optional dialog that will be shown when a command throws any exceptions
	///     that are not of type <see cref="ValidationException" />.
	/// </param>
	/// <param name="validationDialog">
	///     Optional dialog that will be shown when a command throws a
	///     <see cref="ValidationException" />. If it is <c>null</c> or if the exception is
	///     not of type <see cref="ValidationException" />, <paramref name="exceptionDialog" />
	///     will be used instead.
	/// </param>
	/// <param name="parameter">
	///     The parameter that is to be used as first argument to the
	///     defined dialogs.
	/// </param>
	protected bool ExecuteCommand(ICommand command, ExceptionMessage exceptionDialog, ValidationErrorMessage validationDialog, object parameter)
	{
		try
		{
			// Async commands return at once, so true means started, not succeeded. Failures arrive
			// later through the continuation.
			if (command is IAsyncRelayCommand asyncCommand)
			{
				asyncCommand.ExecuteAsync(parameter).ContinueWith(task =>
				{
					// Unwraps the task's AggregateException to its inner exception.
					Exception? exception = task.Exception != null ? task.Exception.InnerException : task.Exception;

					// The continuation may run off the UI thread, so the dialog is shown through
					// the Dispatcher.
					Dispatcher.BeginInvoke(() => HandleCommandException(exception, exceptionDialog, validationDialog, parameter));
				}, TaskContinuationOptions.OnlyOnFaulted);

				return true;
			}
			else
			{
				command.Execute(parameter);

				return true;
			}
		}
		catch (Exception exception)
		{
			// Only synchronous throws land here. False tells callers the command failed.
			HandleCommandException(exception, exceptionDialog, validationDialog, parameter);

			return false;
		}
		// Re-evaluate CanExecute after relevant commands.
		finally
		{
			CommandManager.InvalidateRequerySuggested();
		}
	}

	/// <summary>
	/// Keeps the inner CommandBinding pointing at the current RoutedCommand, including null.
	/// </summary>
	private static void RoutedCommandPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((CommandBindingBase)d).CommandBinding.Command = (RoutedCommand)e.NewValue;
	}

	private void HandleCommandException(Exception? ex, ExceptionMessage exceptionDialog, ValidationErrorMessage validationDialog, object parameter)
	{
		// A ValidationException goes to validationDialog when one is given. Everything else goes
		// to exceptionDialog. With neither dialog, nothing is shown.
		if (validationDialog != null && ex is ValidationException vex)
			validationDialog.Show(Window, parameter, vex);
		else
			exceptionDialog?.Show(Window, parameter, ex);
	}
}
