/*
 * Freezable holding a title and a text format. Its Show method reports an exception in a Windows
 * Forms task dialog whose owner is the native handle of a WPF window, so the dialog is modal to
 * that window and centered on it.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Button = System.Windows.Forms.Button;

namespace WELROREL.User.Desktop.Helpers;

public class ExceptionMessage : Freezable
{
  public static readonly DependencyProperty TitleProperty =
    DependencyProperty.Register("Title", typeof(string), typeof(ExceptionMessage));

  public string Title
  {
    get => (string)GetValue(TitleProperty);
    set => SetValue(TitleProperty, value);
  }

  public static readonly DependencyProperty TextFormatProperty =
    DependencyProperty.Register("TextFormat", typeof(string), typeof(ExceptionMessage));

  public string TextFormat
  {
    get => (string)GetValue(TextFormatProperty);
    set => SetValue(TextFormatProperty, value);
  }

  public void Show(Window owner, object parameter, Exception ex)
  {
    var hwndOwner = new WindowInteropHelper(owner).Handle;
    // TextFormat receives the parameter's text as {0} (empty when null) and ex.Message as {1}. For
    // example, "Cannot open {0}: {1}" with "a.txt" shows "Cannot open a.txt: " followed by the
    // message. The expander shows the full ex.ToString().
    var page = new TaskDialogPage
    {
      Caption = Title,
      Text = string.Format(TextFormat, parameter is not null ? parameter.ToString() : string.Empty, ex.Message),
      Expander = new TaskDialogExpander(ex.ToString()),
      Icon = TaskDialogIcon.Error,
      Buttons = { TaskDialogButton.OK },
    };
    System.Windows.Forms.TaskDialog.ShowDialog(hwndOwner, page, TaskDialogStartupLocation.CenterOwner);
  }

  protected override Freezable CreateInstanceCore()
  {
    return new ExceptionMessage();
  }
}
