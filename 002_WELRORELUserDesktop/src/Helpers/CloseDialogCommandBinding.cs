using System.Windows;
using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers;

public class CloseDialogCommandBinding : RelayCommandBinding
{
	protected override bool OnExecuted(ExecutedRoutedEventArgs e)
	{
		// The window gets DialogResult true, which closes it, only when the base handler returns
		// true.
		if (base.OnExecuted(e))
		{
			Window?.DialogResult = true;
			return true;
		}

		return false;
	}

	protected override Freezable CreateInstanceCore() => new CloseDialogCommandBinding();
}
