using WELROREL.User.Desktop.Adapters;

using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using static WELROREL.User.Desktop.NativeMethods;
using Window = System.Windows.Window;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Defines a command binding from a control to a secondary Window,
/// like the ones appearing in the WELROREL User application.
/// </summary>
public class DialogCommandBinding : CommandBindingBase
{
  public DialogCommandBinding()
  {
    CommandBinding.CanExecute += (_, e) =>
    {
      // Disabled until both Operation and Dialog are set and the operation reports that it can
      // execute.
      e.CanExecute = Operation is not null && Dialog is not null && Operation.CanExecute;
    };

    CommandBinding.Executed += (_, e) =>
    {
      // Dialog must name a Window type with a parameterless constructor. A new window is created
      // on every execution.
      Window dialog = (Window)Activator.CreateInstance(Dialog)!;
      // Each execution starts its own change set, used as the dialog's DataContext. After the
      // dialog closes it is always either accepted or rejected.
      IRevertibleChangeTracking modifications = Operation.StartNew();

      dialog.DataContext = modifications;
      dialog.Owner = Window;
      dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

      // Defines the style of the dialog Window.
      SetDialogStyle(dialog);

      // Accept or reject changes based on the dialog result.
      if (dialog.ShowDialog() == true)
      {
        // Only an explicit true accepts. Both false and null, as when the window is closed without
        // a result, reject.
        modifications.AcceptChanges();
      }
      else modifications.RejectChanges();
    };
  }

  // Defines the type of the Window created on command execution.
  public static readonly DependencyProperty DialogProperty =
      DependencyProperty.Register("Dialog", typeof(Type),
      typeof(DialogCommandBinding), new PropertyMetadata(null));

  public Type Dialog
  {
    get { return (Type)GetValue(DialogProperty); }
    set { SetValue(DialogProperty, value); }
  }

  // Defines the operation that is performed on command execution.
  public static readonly DependencyProperty OperationProperty =
      DependencyProperty.Register("Operation", typeof(IOperation),
      typeof(DialogCommandBinding), new PropertyMetadata(null, OperationPropertyChanged));

  public IOperation Operation
  {
    get { return (IOperation)GetValue(OperationProperty); }
    set { SetValue(OperationProperty, value); }
  }

  protected override Freezable CreateInstanceCore()
  {
    return new DialogCommandBinding();
  }

  /// <summary>
  /// The native handle is forced to exist before ShowDialog, so the styles are in place before
  /// first display.
  /// </summary>
  private static void SetDialogStyle(Window dialog)
  {
    // WindowInteropHelper is used to get access to the native handle of the dialog.
    WindowInteropHelper helper = new(dialog);

    // Sufficient rendering must be performed to initialize the window handle.
    helper.EnsureHandle();

    // A dialog doesn't have minimise and maximise buttons (= WS_MINIMIZEBOX and WS_MAXIMIZEBOX).
    nint windowStyle = GetWindowLongPtr(helper.Handle, GWL.STYLE);
    // Only the two named bits are cleared; all other style bits are kept.
    windowStyle &= ~(nint)(WS.MAXIMIZEBOX | WS.MINIMIZEBOX);
    SetWindowLongPtr(helper.Handle, GWL.STYLE, windowStyle);

    // The title bar icon must be cleared. (= WS_EX_DLGMODALFRAME)
    nint windowExStyle = GetWindowLongPtr(helper.Handle, GWL.EXSTYLE);
    windowExStyle |= (nint)WS_EX.DLGMODALFRAME;
    SetWindowLongPtr(helper.Handle, GWL.EXSTYLE, windowExStyle);

    // Small (0) and big (1) icons.
    _ = SendMessage(helper.Handle, WM.SETICON, nint.Zero, nint.Zero);
    // wParam selects the icon slot, and a zero lParam removes the icon from it.
    _ = SendMessage(helper.Handle, WM.SETICON, (nint)1, nint.Zero);
  }

  /// <summary>
  /// Forwards CanExecuteChanged to the CommandManager so CanExecute is re-queried. The handler is
  /// static, so the same delegate can be removed from the old operation.
  /// </summary>
  private static void OperationPropertyChanged(DependencyObject d,
                                               DependencyPropertyChangedEventArgs e)
  {
    if (d is DialogCommandBinding)
    {
      if (e.OldValue is IOperation oldOperation)
        oldOperation.CanExecuteChanged -= SuggestRequery;

      if (e.NewValue is IOperation newOperation)
        newOperation.CanExecuteChanged += SuggestRequery;
    }
  }

  /// <summary>
  /// This re-queries every command in the application, not just this binding.
  /// </summary>
  private static void SuggestRequery(object sender, EventArgs e)
  {
    CommandManager.InvalidateRequerySuggested();
  }
}
