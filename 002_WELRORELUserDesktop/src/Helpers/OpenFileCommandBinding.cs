using System.Windows;
using System.Windows.Input;
using WELROREL.User.Desktop.Adapters;
using WinForms = System.Windows.Forms;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Provides additional command binding for the Open command (<see cref="ApplicationCommands.Open"/>).
/// </summary>
public class OpenFileCommandBinding : CommandBindingBase
{
  /// <summary>
  /// Identifies the <see cref="OpenDialog"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty OpenDialogProperty =
    DependencyProperty.Register("OpenDialog", typeof(OpenDialog), typeof(OpenFileCommandBinding));

  /// <summary>
  /// Identifies the <see cref="OpenCommand"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty OpenCommandProperty =
    DependencyProperty.Register("OpenCommand", typeof(ICommand), typeof(OpenFileCommandBinding));

  /// <summary>
  /// Identifies the <see cref="NeedsSave"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty NeedsSaveProperty =
    DependencyProperty.Register("NeedsSave", typeof(bool), typeof(OpenFileCommandBinding), new PropertyMetadata(false));

  /// <summary>
  /// Identifies the <see cref="SaveChangesDialog"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty SaveChangesDialogProperty =
    DependencyProperty.Register("SaveChangesDialog", typeof(TaskDialog), typeof(OpenFileCommandBinding));

  /// <summary>
  /// Identifies the <see cref="HasFile"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty HasFileProperty =
    DependencyProperty.Register("HasFile", typeof(bool), typeof(OpenFileCommandBinding), new PropertyMetadata(true));

  /// <summary>
  /// Identifies the <see cref="SaveDialog"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty SaveDialogProperty =
    DependencyProperty.Register("SaveDialog", typeof(SaveDialog), typeof(OpenFileCommandBinding));

  /// <summary>
  /// Identifies the <see cref="SaveCommand"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty SaveCommandProperty =
    DependencyProperty.Register("SaveCommand", typeof(ICommand), typeof(OpenFileCommandBinding));

  /// <summary>
  /// Identifies the <see cref="OpenErrorDialog"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty OpenErrorDialogProperty =
    DependencyProperty.Register("OpenErrorDialog", typeof(ExceptionMessage), typeof(OpenFileCommandBinding));

  /// <summary>
  /// Identifies the <see cref="SaveErrorDialog"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty SaveErrorDialogProperty =
    DependencyProperty.Register("SaveErrorDialog", typeof(ExceptionMessage), typeof(OpenFileCommandBinding));

  /// <summary>
  /// Identifies the <see cref="OpenValidationErrorMessage"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty OpenValidationErrorMessageProperty =
    DependencyProperty.Register("OpenValidationErrorMessage", typeof(ValidationErrorMessage), typeof(OpenFileCommandBinding));

  /// <summary>
  /// The order is: choose the file, then settle unsaved changes, then open. Every cancel along the
  /// way stops the whole operation.
  /// </summary>
  public OpenFileCommandBinding()
  {
    // Availability depends only on the open command. With no command set, the binding is disabled,
    // so none of the dialogs below can appear.
    CommandBinding.CanExecute += (_, e) => e.CanExecute = OpenCommand?.CanExecute(null) ?? false;
    CommandBinding.Executed += (_, e) =>
    {
      // A command parameter is taken as the path and skips the open dialog. Without a parameter
      // the user picks a file, and cancelling returns before any save prompt.
      var selectedPath = e.Parameter?.ToString();
      if (e.Parameter is null)
      {
        selectedPath = OpenDialog.ShowDialog(Window);
        if (selectedPath is null) return;
      }

      // The save prompt comes only after a file is chosen. Cancel aborts the open, and No opens
      // without saving.
      if (NeedsSave)
      {
        var dialogResult = SaveChangesDialog.Show(Window);
        if (dialogResult == WinForms.DialogResult.Cancel) return;

        if (dialogResult == WinForms.DialogResult.Yes)
        {
          // A document that already has a file is saved in place. Otherwise the user picks a save
          // path, and cancelling that dialog or a failed save aborts the open too, so unsaved
          // changes are not dropped.
          if (HasFile && SaveCommand is not null)
          {
            if (!ExecuteCommand(SaveCommand, SaveErrorDialog, null, null))
              return;
          }
          else
          {
            var savePath = SaveDialog.ShowDialog(Window);
            if (savePath is null || !ExecuteCommand(SaveCommand, SaveErrorDialog, null, savePath))
              return;
          }
        }
      }

      // Reached after a successful save or No, or when nothing needs saving.
      ExecuteCommand(OpenCommand, OpenErrorDialog, OpenValidationErrorMessage, selectedPath);
    };
  }

  /// <summary>
  /// Gets or sets the dialog to use for selecting a document to open.
  /// </summary>
  public OpenDialog OpenDialog
  {
    get => (OpenDialog) GetValue(OpenDialogProperty);
    set => SetValue(OpenDialogProperty, value);
  }

  /// <summary>
  /// Gets or sets the command to use for actually opening a document.
  /// </summary>
  public ICommand OpenCommand
  {
    get => (ICommand) GetValue(OpenCommandProperty);
    set => SetValue(OpenCommandProperty, value);
  }

  /// <summary>
  /// Gets or sets a value indicating whether the app has document currently opened, and whether the user should be prompted to save it.
  /// </summary>
  public bool NeedsSave
  {
    get => (bool) GetValue(NeedsSaveProperty);
    set => SetValue(NeedsSaveProperty, value);
  }

  /// <summary>
  /// Gets or sets the dialog that asks whether to save changes to the currently loaded document.
  /// </summary>
  public TaskDialog SaveChangesDialog
  {
    get => (TaskDialog) GetValue(SaveChangesDialogProperty);
    set => SetValue(SaveChangesDialogProperty, value);
  }

  /// <summary>
  /// Gets or sets a value indicating whether the current document has a file path set.
  /// </summary>
  public bool HasFile
  {
    // Defaults to true, so without a binding a Yes answer saves in place instead of asking for a
    // path.
    get => (bool) GetValue(HasFileProperty);
    set => SetValue(HasFileProperty, value);
  }

  /// <summary>
  /// Gets or sets the dialog to use for saving the current document when it is not bound to a file yet.
  /// </summary>
  public SaveDialog SaveDialog
  {
    get => (SaveDialog) GetValue(SaveDialogProperty);
    set => SetValue(SaveDialogProperty, value);
  }

  /// <summary>
  /// Gets or sets the command to use for actually saving the current document.
  /// </summary>
  public ICommand SaveCommand
  {
    get => (ICommand) GetValue(SaveCommandProperty);
    set => SetValue(SaveCommandProperty, value);
  }

  /// <summary>
  /// Gets or sets the error message that should be displayed when the open command execution
  /// results in an error.
  /// </summary>
  public ExceptionMessage OpenErrorDialog
  {
    get => (ExceptionMessage) GetValue(OpenErrorDialogProperty);
    set => SetValue(OpenErrorDialogProperty, value);
  }

  /// <summary>
  /// Gets or sets the error message that should be displayed when the save command execution
  /// results in an error.
  /// </summary>
  public ExceptionMessage SaveErrorDialog
  {
    get => (ExceptionMessage) GetValue(SaveErrorDialogProperty);
    set => SetValue(SaveErrorDialogProperty, value);
  }

  /// <summary>
  /// Gets or sets the error message that should be displayed when the open command execution
  /// results in a validation error.
  /// </summary>
  public ValidationErrorMessage OpenValidationErrorMessage
  {
    get => (ValidationErrorMessage) GetValue(OpenValidationErrorMessageProperty);
    set => SetValue(OpenValidationErrorMessageProperty, value);
  }

  protected override Freezable CreateInstanceCore() => new OpenFileCommandBinding();
}
