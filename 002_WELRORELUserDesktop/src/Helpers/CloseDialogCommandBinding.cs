using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Helpers;

public class CloseDialogCommandBinding : RelayCommandBinding
{
	protected override bool OnExecuted(ExecutedRoutedEventArgs e)
	{
		// The window gets DialogResult true, which closes it, only when the base handler returns
		// true. An async command has then only started, so the window waits for its task and closes
		// only if it ran to completion; a fault is shown by the base and keeps the window open.
		if (base.OnExecuted(e))
		{
			if (RelayCommand is IAsyncRelayCommand { ExecutionTask: { } task })
				task.ContinueWith(_ =>
				{
					// The window may have been cancelled while the task ran.
					if (Window?.IsVisible == true)
						Window.DialogResult = true;
				}, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
			else
				Window?.DialogResult = true;
			return true;
		}

		return false;
	}

	protected override Freezable CreateInstanceCore() => new CloseDialogCommandBinding();
}
