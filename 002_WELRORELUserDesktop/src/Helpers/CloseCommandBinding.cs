/*
 * Confirms closing a document window: when NeedsSaving is set, ConfirmCloseDialog asks the user,
 * and a Yes answer runs SaveCommand before CloseCommand. Saving goes through the base class's
 * ExecuteCommand, which returns false when the command throws, and a false result stops the close.
 * The dialogs and commands are dependency properties, usually bound from XAML. The constructor
 * wires the handlers to the base CommandBinding.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;

namespace WELROREL.User.Desktop.Helpers;

public class CloseCommandBinding : CommandBindingBase
{
	/// <summary>
	/// Defaults to true, so an unbound binding asks before every close.
	/// </summary>
	public static readonly DependencyProperty NeedsSavingProperty = DependencyProperty.Register(
		nameof(NeedsSaving),
		typeof(bool),
		typeof(CloseCommandBinding),
		new PropertyMetadata(true));

	public static readonly DependencyProperty ConfirmCloseDialogProperty = DependencyProperty.Register(
		nameof(ConfirmCloseDialog),
		typeof(TaskDialog),
		typeof(CloseCommandBinding),
		new PropertyMetadata(null));

	public static readonly DependencyProperty HasFileProperty = DependencyProperty.Register(
		nameof(HasFile),
		typeof(bool),
		typeof(CloseCommandBinding),
		new PropertyMetadata(true));

	public static readonly DependencyProperty SaveDialogProperty = DependencyProperty.Register(
		nameof(SaveDialog),
		typeof(SaveDialog),
		typeof(CloseCommandBinding),
		new PropertyMetadata(null));

	public static readonly DependencyProperty SaveCommandProperty = DependencyProperty.Register(
		nameof(SaveCommand),
		typeof(ICommand),
		typeof(CloseCommandBinding),
		new PropertyMetadata(null));

	public static readonly DependencyProperty ErrorDialogProperty = DependencyProperty.Register(
		nameof(ErrorDialog),
		typeof(ExceptionMessage),
		typeof(CloseCommandBinding),
		new PropertyMetadata(null));

	public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register(
		nameof(CloseCommand),
		typeof(ICommand),
		typeof(CloseCommandBinding),
		new PropertyMetadata(null));

	public CloseCommandBinding()
	{
		CommandBinding.CanExecute += (_, e) =>
			e.CanExecute = SaveCommand?.CanExecute(null) ?? false;
		CommandBinding.Executed += (_, e) =>
		{
			if (NeedsSaving)
			{
				var saveResult = ConfirmCloseDialog.Show(Window);
				// Cancel aborts, Yes saves first, and any other answer, such as No, falls through
				// and closes without saving.
				switch (saveResult)
				{
					case DialogResult.Cancel:
						return;

					case DialogResult.Yes:
						// A known file is saved in place with no path. Otherwise the user picks a
						// path. A failed save shows ErrorDialog and the window stays open.
						if (HasFile && SaveCommand != null)
						{
							if (!ExecuteCommand(SaveCommand, ErrorDialog, null, null))
								return;
						}
						else
						{
							// A null path means the user dismissed the save dialog, which keeps
							// the window open; otherwise the chosen path becomes the save
							// command's parameter.
							var path = SaveDialog.ShowDialog(Window);

							if (path == null || !ExecuteCommand(SaveCommand, ErrorDialog, null, path))
								return;
						}
						break;
				}
			}

			// Reached when nothing needed saving, when the user declined, or when the save call
			// returned true.
			CloseCommand.Execute(null);
		};
	}

	public bool NeedsSaving
	{
		get => (bool)GetValue(NeedsSavingProperty);
		set => SetValue(NeedsSavingProperty, value);
	}

	public TaskDialog ConfirmCloseDialog
	{
		get => (TaskDialog)GetValue(ConfirmCloseDialogProperty);
		set => SetValue(ConfirmCloseDialogProperty, value);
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

	public ICommand CloseCommand
	{
		get => (ICommand)GetValue(CloseCommandProperty);
		set => SetValue(CloseCommandProperty, value);
	}

	/// <summary>
	/// Freezable clones through this factory, so each subclass returns its own type.
	/// </summary>
	protected override Freezable CreateInstanceCore() => new CloseCommandBinding();
}
