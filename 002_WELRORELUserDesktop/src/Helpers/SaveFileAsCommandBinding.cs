/*
 * Implements a Save As command: Executed opens the save dialog seeded with DefaultFileName and
 * passes the chosen path as the parameter to SaveCommand, reporting exceptions through
 * ErrorDialog.
 */
using System.Windows;
using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers;

public class SaveFileAsCommandBinding : CommandBindingBase
{
	public static readonly DependencyProperty DefaultFileNameProperty = DependencyProperty.Register(
		nameof(DefaultFileName),
		typeof(string),
		typeof(SaveFileAsCommandBinding),
		new PropertyMetadata(string.Empty));
	public static readonly DependencyProperty SaveDialogProperty = DependencyProperty.Register(
		nameof(SaveDialog),
		typeof(SaveDialog),
		typeof(SaveFileAsCommandBinding),
		new PropertyMetadata(null));
	public static readonly DependencyProperty SaveCommandProperty = DependencyProperty.Register(
		nameof(SaveCommand),
		typeof(ICommand),
		typeof(SaveFileAsCommandBinding),
		new PropertyMetadata(null));
	public static readonly DependencyProperty ErrorDialogProperty = DependencyProperty.Register(
		nameof(ErrorDialog),
		typeof(ExceptionMessage),
		typeof(SaveFileAsCommandBinding),
		new PropertyMetadata(null));

	public SaveFileAsCommandBinding()
	{
		// Enablement comes from asking SaveCommand with a null parameter, since no path exists
		// before the dialog is shown; with no SaveCommand the command is disabled.
		CommandBinding.CanExecute += (_, e) => e.CanExecute = SaveCommand?.CanExecute(null) ?? false;
		CommandBinding.Executed += (_, e) =>
		{
			string file = SaveDialog.ShowDialog(Window, DefaultFileName);
			// A null result from the dialog ends the run without calling SaveCommand.
			if(file is null)
			{
				return;
			}
			// Null stands for no validation message, and the path goes in as the command
			// parameter.
			ExecuteCommand(SaveCommand, ErrorDialog, null, file);
		};
	}

	public string DefaultFileName
	{
		get => (string)GetValue(DefaultFileNameProperty);
		set => SetValue(DefaultFileNameProperty, value);
	}

	public SaveDialog SaveDialog
	{
		get => (SaveDialog)GetValue(SaveDialogProperty);
		set => SetValue(SaveDialogProperty, value);
	}

	public ICommand SaveCommand
	{
		get => (ICommand)GetValue(SaveCommandProperty);
		set => SetValue(SaveCommandProperty, value);
	}

	public ExceptionMessage ErrorDialog
	{
		get => (ExceptionMessage)GetValue(ErrorDialogProperty);
		set => SetValue(ErrorDialogProperty, value);
	}

	/// <summary>
	/// Freezable clones call this to make a new instance, and its constructor hooks its own
	/// handlers.
	/// </summary>
	protected override Freezable CreateInstanceCore()
	{
		return new SaveFileAsCommandBinding();
	}
}
