using System.Windows;
using System.Windows.Input;
using WELROREL.User.Desktop.Adapters;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Provides additional command binding for the Paste command (<see cref="ApplicationCommands.Paste"/>).
/// </summary>
public class PasteCommandBinding : CommandBindingBase
{
  /// <summary>
  /// Identifies the <see cref="ClipboardFormat"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty ClipboardFormatProperty =
    DependencyProperty.Register("ClipboardFormat", typeof(string), typeof(PasteCommandBinding));

  /// <summary>
  /// Identifies the <see cref="RelayCommand"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty RelayCommandProperty =
    DependencyProperty.Register("RelayCommand", typeof(ICommand), typeof(PasteCommandBinding));

  /// <summary>
  /// Identifies the <see cref="ExceptionMessage"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty ExceptionMessageProperty =
    DependencyProperty.Register("ExceptionMessage", typeof(ExceptionMessage), typeof(PasteCommandBinding));

  /// <summary>
  /// Identifies the <see cref="ValidationErrorMessage"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty ValidationErrorMessageProperty =
    DependencyProperty.Register("ValidationErrorMessage", typeof(ValidationErrorMessage), typeof(PasteCommandBinding));

  public PasteCommandBinding()
  {
    // The command is fixed to Paste. Only the clipboard format and the relay target vary.
    RoutedCommand = ApplicationCommands.Paste;
    // Enabled only when a format is set, the clipboard holds data in that format, and the relay
    // command accepts execution. The check passes null, while execution passes the clipboard data.
    CommandBinding.CanExecute += (_, e) => e.CanExecute = ClipboardFormat is not null && Clipboard.ContainsData(ClipboardFormat) && RelayCommand?.CanExecute(null) is true;
    // The clipboard is read again at execution time, so the data may differ from what was present
    // when the check ran. The null-forgiving operator relies on the check requiring a format.
    CommandBinding.Executed += (_, _) => ExecuteCommand(RelayCommand, ExceptionMessage, ValidationErrorMessage, Clipboard.GetData(ClipboardFormat!));
  }

  /// <summary>
  /// Gets or sets the clipboard format to read the data from.
  /// </summary>
  public string? ClipboardFormat
  {
    get => (string?) GetValue(ClipboardFormatProperty);
    set => SetValue(ClipboardFormatProperty, value);
  }

  /// <summary>
  /// Gets or sets the relay command to execute upon menu item selection.
  /// </summary>
  public ICommand? RelayCommand
  {
    get => (ICommand?) GetValue(RelayCommandProperty);
    set => SetValue(RelayCommandProperty, value);
  }

  /// <summary>
  /// Gets or sets the error message that should be displayed when the command execution
  /// results in an error.
  /// </summary>
  public ExceptionMessage? ExceptionMessage
  {
    get => (ExceptionMessage?) GetValue(ExceptionMessageProperty);
    set => SetValue(ExceptionMessageProperty, value);
  }

  /// <summary>
  /// Gets or sets the error message that should be displayed when the command execution
  /// results in a validation error.
  /// </summary>
  public ValidationErrorMessage? ValidationErrorMessage
  {
    get => (ValidationErrorMessage?) GetValue(ValidationErrorMessageProperty);
    set => SetValue(ValidationErrorMessageProperty, value);
  }

  protected override Freezable CreateInstanceCore() => new PasteCommandBinding();
}
