using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Window = System.Windows.Window;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Lets the warnings be written as XAML children of the binding.
/// </summary>
[ContentProperty("Warnings")]
public class ExitCommandBinding : CommandBindingBase
{
  public ExitCommandBinding()
  {
    // Each instance gets its own collection; a default in the property metadata would be shared by
    // all instances.
    Warnings = [];
    CommandBinding.CanExecute += (_, e) => e.CanExecute = (Window is not null);
    // Closing only starts the close; WindowClosing still decides whether it is cancelled.
    CommandBinding.Executed += (_, e) => Window.Close();
  }

  public static readonly DependencyProperty RelayCommandProperty =
    DependencyProperty.Register("RelayCommand", typeof(ICommand), typeof(ExitCommandBinding), new PropertyMetadata(null));
  public ICommand RelayCommand
  {
    get => (ICommand)GetValue(RelayCommandProperty);
    set => SetValue(RelayCommandProperty, value);
  }

  /// <summary>
  /// Defines a collection of ExitWarning instances which are checked in Window.Closing event.
  /// </summary>
  public static readonly DependencyProperty WarningsProperty =
    DependencyProperty.Register("Warnings", typeof(ExitWarningCollection), typeof(ExitCommandBinding),
                                new PropertyMetadata(null));
  public ExitWarningCollection Warnings
  {
    get => (ExitWarningCollection)GetValue(WarningsProperty);
    set => SetValue(WarningsProperty, value);
  }

  private static readonly DependencyPropertyKey HasWarningsPropertyKey =
    DependencyProperty.RegisterAttachedReadOnly("HasWarnings", typeof(bool), typeof(ExitCommandBinding),
                                                new PropertyMetadata(false));
  public static readonly DependencyProperty HasWarningsProperty =
    HasWarningsPropertyKey.DependencyProperty;
  /// <summary>
  /// Read-only attached flag on the window; only code holding HasWarningsPropertyKey can set it.
  /// </summary>
  public static bool GetHasWarnings(Window target)
    => (bool)target.GetValue(HasWarningsProperty);

  protected override Freezable CreateInstanceCore()
  {
    return new ExitCommandBinding();
  }

  /// <summary>
  /// WindowProperty defined in CommandBindingBase is extended to manage the subscription to the Closing event
  /// which is needed to decide whether or not to cancel the exit action.
  /// </summary>
  static ExitCommandBinding()
  {
    // The callback is added only for this type, leaving WindowProperty's behaviour on other
    // bindings unchanged.
    WindowProperty.OverrideMetadata(typeof(ExitCommandBinding),
      new PropertyMetadata(null, WindowPropertyChanged));
  }

  /// <summary>
  /// The PropertyChangedCallback to manage the subscription to the Window.Closing event.
  /// </summary>
  private static void WindowPropertyChanged(DependencyObject d,
                                            DependencyPropertyChangedEventArgs e)
  {
    if (d is ExitCommandBinding binding)
    {
      if (e.OldValue is Window oldWindow)
      {
        // The handler is an instance method, so each binding removes only its own subscription.
        oldWindow.Closing -= binding.WindowClosing;
        binding.Warnings.Detach(oldWindow);
      }

      if (e.NewValue is Window newWindow)
      {
        newWindow.Closing += binding.WindowClosing;
        binding.Warnings.Attach(newWindow);
      }
    }
  }

  /// <summary>
  /// Invoked by Window.Closing handler and defines the exit action to perform.
  /// </summary>
  private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
  {
    // Must the application ask for confirmation before closing?
    foreach (ExitWarning warning in Warnings)
    {
      // The first warning whose ShouldWarn is true decides the outcome alone. Later warnings are
      // not checked, even if that one lets the close go ahead.
      if (warning.ShouldWarn)
      {
        e.Cancel = warning.ExecuteWarning((Window)sender);
        break;
      }
    }

    // Is it still safe to close the window?
    // This code is only executed if closing has not been cancelled.
    if (!e.Cancel && RelayCommand != null)
    {
      // RelayCommand runs only when the close goes ahead, with null arguments.
      ExecuteCommand(RelayCommand, null, null, null);
    }
  }
}
