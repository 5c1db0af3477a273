/*
 * Wraps a command behind an optional confirmation dialog. On execution, when ShouldConfirm is set
 * and a ConfirmationDialog exists, the dialog shows values that FormatItems produce from the
 * command parameter. Any answer other than Yes cancels. Otherwise the command runs through
 * ExecuteCommand, which shows ValidationErrorMessage when validation fails.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;
using System.Linq;

namespace WELROREL.User.Desktop.Helpers;

[ContentProperty(nameof(FormatItems))]
public class ConfirmCommandBinding : CommandBindingBase
{
	public static readonly DependencyProperty ShouldConfirmProperty = DependencyProperty.Register(
		nameof(ShouldConfirm),
		typeof(bool),
		typeof(ConfirmCommandBinding),
		new PropertyMetadata(false));

	public static readonly DependencyProperty RelayCommandProperty = DependencyProperty.Register(
		nameof(RelayCommand),
		typeof(ICommand),
		typeof(ConfirmCommandBinding),
		new PropertyMetadata(null));

	public static readonly DependencyProperty ConfirmationDialogProperty = DependencyProperty.Register(
		nameof(ConfirmationDialog),
		typeof(TaskDialog),
		typeof(ConfirmCommandBinding),
		new PropertyMetadata(null));

	public static readonly DependencyProperty FormatItemsProperty = DependencyProperty.Register(
		nameof(FormatItems),
		typeof(FreezableCollection<FormatItemBase>),
		typeof(ConfirmCommandBinding),
		new PropertyMetadata(null));

	public static readonly DependencyProperty ValidationErrorMessageProperty = DependencyProperty.Register(
		nameof(ValidationErrorMessage),
		typeof(ValidationErrorMessage),
		typeof(ConfirmCommandBinding),
		new PropertyMetadata(null));

	public ConfirmCommandBinding()
	{
		// Each instance gets its own collection, because a default in the property metadata would
		// be one object shared by all instances.
		FormatItems = [];

		CommandBinding.CanExecute += (_, e) =>
			e.CanExecute = RelayCommand?.CanExecute(e.Parameter) ?? false;
		CommandBinding.Executed += (_, e) =>
		{
			// The format values are computed in FormatItems order each time the command runs.
			if (ShouldConfirm
				&& ConfirmationDialog != null
				&& ConfirmationDialog.ShowFormat(Window, FormatItems.Select(i => i.GetFormatValue(e.Parameter))) != DialogResult.Yes)
				return;
			
			// No exception dialog is passed, so a thrown exception that is not a
			// ValidationException is caught without being shown.
			ExecuteCommand(RelayCommand, null, ValidationErrorMessage, e.Parameter);
		};
	}

	public bool ShouldConfirm
	{
		get => (bool)GetValue(ShouldConfirmProperty);
		set => SetValue(ShouldConfirmProperty, value);
	}

	public ICommand RelayCommand
	{
		get => (ICommand)GetValue(RelayCommandProperty);
		set => SetValue(RelayCommandProperty, value);
	}

	public TaskDialog ConfirmationDialog
	{
		get => (TaskDialog)GetValue(ConfirmationDialogProperty);
		set => SetValue(ConfirmationDialogProperty, value);
	}

	public FreezableCollection<FormatItemBase> FormatItems
	{
		get => (FreezableCollection<FormatItemBase>)GetValue(FormatItemsProperty);
		set => SetValue(FormatItemsProperty, value);
	}

	public ValidationErrorMessage ValidationErrorMessage
	{
		get => (ValidationErrorMessage)GetValue(ValidationErrorMessageProperty);
		set => SetValue(ValidationErrorMessageProperty, value);
	}

	protected override Freezable CreateInstanceCore() => new ConfirmCommandBinding();

}
