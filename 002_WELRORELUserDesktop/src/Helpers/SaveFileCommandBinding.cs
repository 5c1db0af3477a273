/*
 * Implements a Save command that saves straight away when HasFile is true, and otherwise asks for
 * a path through SaveDialog first. Either way, SaveCommand runs through ExecuteCommand with
 * ErrorDialog for exceptions.
 */
using System.Windows;
using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers;

public class SaveFileCommandBinding : CommandBindingBase
{
	/// <summary>
	/// Defaults to true, so without a binding every save goes straight to SaveCommand without a
	/// dialog.
	/// </summary>
	public static readonly DependencyProperty HasFileProperty = DependencyProperty.Register(
		nameof(HasFile),
		typeof(bool),
		typeof(SaveFileCommandBinding),
		new PropertyMetadata(true));
	public static readonly DependencyProperty SaveDialogProperty = DependencyProperty.Register(
		nameof(SaveDialog),
		typeof(SaveDialog),
		typeof(SaveFileCommandBinding),
		new PropertyMetadata(null));
	public static readonly DependencyProperty SaveCommandProperty = DependencyProperty.Register(
		nameof(SaveCommand),
		typeof(ICommand),
		typeof(SaveFileCommandBinding),
		new PropertyMetadata(null));
	public static readonly DependencyProperty ErrorDialogProperty = DependencyProperty.Register(
		nameof(ErrorDialog),
		typeof(ExceptionMessage),
		typeof(SaveFileCommandBinding),
		new PropertyMetadata(null));

	public SaveFileCommandBinding()
	{
		CommandBinding.CanExecute += (_, e) => e.CanExecute = SaveCommand?.CanExecute(null) ?? false;
		CommandBinding.Executed += (_, e) =>
		{
			if(HasFile && SaveCommand is not null)
			{
				// On this path SaveCommand gets a null parameter; only the dialog path passes a
				// file name.
				ExecuteCommand(SaveCommand, ErrorDialog, null, null);
				return;
			}
			// Reached when HasFile is false or SaveCommand is null. The dialog opens with no
			// default name, and a null result ends the run.
			string file = SaveDialog.ShowDialog(Window);
			if(file is null)
			{
				return;
			}
			ExecuteCommand(SaveCommand, ErrorDialog, null, file);
		};
	}

	public bool HasFile
	{
		get => (bool)GetValue(HasFileProperty);
		set => SetValue(HasFileProperty, value);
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

	protected override Freezable CreateInstanceCore()
	{
		return new SaveFileCommandBinding();
	}
}
