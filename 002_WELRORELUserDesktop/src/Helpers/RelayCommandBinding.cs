/*
 * Maps a routed command to a view-model ICommand. The CommandBinding from the base class forwards
 * CanExecute and Executed here, and these resolve the parameter and call RelayCommand. After a run
 * that ExecuteCommand reports as successful, an optional ScheduledRelayCommand is queued on the
 * dispatcher. ExceptionMessage and ValidationErrorMessage are handed to ExecuteCommand with every
 * command run.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Helpers;

public class RelayCommandBinding : CommandBindingBase
{
	public static readonly DependencyProperty RelayCommandProperty = DependencyProperty.Register(
		nameof(RelayCommand),
		typeof(ICommand),
		typeof(RelayCommandBinding),
		new PropertyMetadata(null));
	public static readonly DependencyProperty RelayCommandParameterProperty;
	public static readonly DependencyProperty ScheduledRelayCommandProperty = DependencyProperty.Register(
		nameof(ScheduledRelayCommand),
		typeof(ICommand),
		typeof(RelayCommandBinding),
		new PropertyMetadata(null));
	public static readonly DependencyProperty ExceptionMessageProperty = DependencyProperty.Register(
		nameof(ExceptionMessage),
		typeof(ExceptionMessage),
		typeof(RelayCommandBinding),
		new PropertyMetadata(null));
	public static readonly DependencyProperty ValidationErrorMessageProperty = DependencyProperty.Register(
		nameof(ValidationErrorMessage),
		typeof(ValidationErrorMessage),
		typeof(RelayCommandBinding),
		new PropertyMetadata(null));

	/// <summary>
	/// Sentinel default for RelayCommandParameter: while it is in place, the routed event's own
	/// parameter is used. Because it is a private object distinct from null, an explicitly bound
	/// null is still passed on as null.
	/// </summary>
	private static readonly object UseRoutedCommandParameter = new();

	/// <summary>
	/// Registered here because static field initializers run in textual order and the sentinel is
	/// declared after this property, so an inline initializer would read it as null.
	/// </summary>
	static RelayCommandBinding()
	{
		RelayCommandParameterProperty = DependencyProperty.Register(
			nameof(RelayCommandParameter),
			typeof(object),
			typeof(RelayCommandBinding),
			new PropertyMetadata(UseRoutedCommandParameter));
	}

	public RelayCommandBinding()
	{
		CommandBinding.CanExecute += (_, e) => OnCanExecute(e);
		CommandBinding.Executed += (_, e) => OnExecuted(e);
	}

	public ICommand RelayCommand
	{
		get => (ICommand)GetValue(RelayCommandProperty);
		set => SetValue(RelayCommandProperty, value);
	}

	public object RelayCommandParameter
	{
		get => GetValue(RelayCommandParameterProperty);
		set => SetValue(RelayCommandParameterProperty, value);
	}

	public ICommand ScheduledRelayCommand
	{
		get => (ICommand)GetValue(ScheduledRelayCommandProperty);
		set => SetValue(ScheduledRelayCommandProperty, value);
	}

	public ExceptionMessage ExceptionMessage
	{
		get => (ExceptionMessage)GetValue(ExceptionMessageProperty);
		set => SetValue(ExceptionMessageProperty, value);
	}

	public ValidationErrorMessage ValidationErrorMessage
	{
		get => (ValidationErrorMessage)GetValue(ValidationErrorMessageProperty);
		set => SetValue(ValidationErrorMessageProperty, value);
	}

	protected virtual void OnCanExecute(CanExecuteRoutedEventArgs e)
	{
		object parameter = RelayCommandParameter;
		if(ReferenceEquals(parameter, UseRoutedCommandParameter))
		{
			parameter = e.Parameter;
		}
		// Without a RelayCommand the routed command is disabled.
		e.CanExecute = RelayCommand?.CanExecute(parameter) ?? false;
	}

	/// <summary>
	/// Returns what ExecuteCommand reports for RelayCommand, and the scheduled command runs only
	/// when that is true.
	/// </summary>
	protected virtual bool OnExecuted(ExecutedRoutedEventArgs e)
	{
		object parameter = RelayCommandParameter;
		if(ReferenceEquals(parameter, UseRoutedCommandParameter))
		{
			parameter = e.Parameter;
		}
		// execute the mapped relay command
		if(ExecuteCommand(RelayCommand, ExceptionMessage, ValidationErrorMessage, parameter))
		{
			// if triggered execute the scheduled relay command
			if(ScheduledRelayCommand is not null)
			{
				// Queued at Background priority so it runs after the current command and any
				// pending higher-priority work. An async command has only started here, so the
				// queueing waits until its task has run to completion; a fault queues nothing. It
				// uses the same resolved parameter, and its result is not returned.
				void Schedule() => Dispatcher.InvokeAsync(() => ExecuteCommand(ScheduledRelayCommand, ExceptionMessage, ValidationErrorMessage, parameter), DispatcherPriority.Background);
				// The continuation is posted to the current synchronization context, so Schedule
				// reaches the Dispatcher from the UI thread.
				if(RelayCommand is IAsyncRelayCommand { ExecutionTask: { } task })
					task.ContinueWith(_ => Schedule(), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
				else
					Schedule();
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Freezable clones call this, so each subclass returns its own type, and the constructor wires
	/// the CommandBinding handlers on the new instance.
	/// </summary>
	protected override Freezable CreateInstanceCore()
	{
		return new RelayCommandBinding();
	}
}
