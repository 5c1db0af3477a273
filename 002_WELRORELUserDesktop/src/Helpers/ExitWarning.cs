using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Window = System.Windows.Window;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Defines a condition under which to perform the CommandBindingBase action.
/// </summary>
[ContentProperty("WarnAction")]
public class ExitWarning : Freezable
{
  /// <summary>
  /// When true at close time, WarnAction runs and may cancel the exit.
  /// </summary>
  public static readonly DependencyProperty ShouldWarnProperty =
  DependencyProperty.Register("ShouldWarn", typeof(bool), typeof(ExitWarning), new PropertyMetadata(false));
  public bool ShouldWarn
  {
    get => (bool)GetValue(ShouldWarnProperty);
    set => SetValue(ShouldWarnProperty, value);
  }
  public static readonly DependencyProperty WarnActionProperty =
    DependencyProperty.Register("WarnAction", typeof(CommandBindingBase), typeof(ExitWarning),
                                new PropertyMetadata(null, WarnActionPropertyChanged));
  public CommandBindingBase WarnAction
  {
    get => (CommandBindingBase)GetValue(WarnActionProperty);
    set => SetValue(WarnActionProperty, value);
  }

  /// <summary>
  /// Defines an command which must be invoked if the exit action should not be cancelled.
  /// </summary>
  private class DontCancelExitCommand : ICommand
  {
    private ExitWarning parent;

    public DontCancelExitCommand(ExitWarning parent)
    {
      this.parent = parent;
    }

    #region ICommand implementation
    /// <summary>
    /// CanExecute is always true, so the event is never raised and its accessors do nothing.
    /// </summary>
    event EventHandler ICommand.CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object parameter) => true;
    /// <summary>
    /// Running this during the warning action is the only way to let the exit go ahead.
    /// </summary>
    public void Execute(object parameter) => parent.shouldCancel = false;
    #endregion
  }

  /// <summary>
  /// Defines a command to be invoked by the CommandBinding specified in WarnAction property.
  /// This command is not static because of the .RegisterClassCommandBinding() call below.
  /// </summary>
  private readonly RoutedCommand triggerCommand = new();

  /// <summary>
  /// Defines an instance of the private class above to use in CommandBinding specified in WarnAction property.
  /// </summary>
  private readonly ICommand exitCommand;

  /// <summary>
  /// Whether the exit is cancelled after the warning action has run.
  /// </summary>
  private bool shouldCancel = true;

  /// <summary>
  /// Initializes a new instance.
  /// </summary>
  public ExitWarning()
  {
    this.exitCommand = new DontCancelExitCommand(this);
  }

  /// <summary>
  /// Used by ExitCommandBinding to evaluate whether this instance decides to cancel the exit.
  /// </summary>
  public bool ExecuteWarning(Window window)
  {
    if (WarnAction != null)
    {
      // The flag is reset before each run, so the exit is cancelled unless the action runs
      // exitCommand while the routed command executes.
      shouldCancel = true;
      // Routed from the window to the class binding registered on Window in
      // WarnActionPropertyChanged.
      triggerCommand.Execute(null, window);
      return shouldCancel;
    }
    // Without a WarnAction, the warning never cancels the exit.
    return false;
  }

  protected override Freezable CreateInstanceCore()
  {
    return new ExitWarning();
  }

  private static void WarnActionPropertyChanged(DependencyObject d,
                                                DependencyPropertyChangedEventArgs e)
  {
    if (d is ExitWarning warning)
    {
      // Check compatibility with exit command bindings.
      if (e.NewValue is CommandBindingBase action)
      {
        // An exit warning is a type of CommandBindingBase being either CloseCommandBinding
        // or ConfirmCommandBinding. Both are associated with the Window class.
        if (action.RoutedCommand == null)
          action.RoutedCommand = warning.triggerCommand;
        else if (action.RoutedCommand != warning.triggerCommand)
          throw new ArgumentException("Do not specify a RoutedCommand for warning actions.");

        // exitCommand is plugged in as the close or relay command, so completing the action lets
        // the exit proceed.
        if (action is CloseCommandBinding)
        {
          var binding = (CloseCommandBinding)action;
          if (binding.CloseCommand == null)
            binding.CloseCommand = warning.exitCommand;
          else if (binding.CloseCommand != warning.exitCommand)
            throw new ArgumentException("Do not specify a CloseCommand for warning actions.");
        }
        else if (action is ConfirmCommandBinding)
        {
          var binding = (ConfirmCommandBinding)action;
          if (binding.RelayCommand == null)
            binding.RelayCommand = warning.exitCommand;
          else if (binding.RelayCommand != warning.exitCommand)
            throw new ArgumentException("Do not specify a RelayCommand for warning actions.");
        }
        else throw new ArgumentException("'" + action.GetType().Name + "' is not a valid warning action type.");

        // RegisterClassCommandBinding adds a command binding the WarnAction command to the Window class.
        CommandManager.RegisterClassCommandBinding(typeof(Window), action.CommandBinding);
      }
    }
  }
}
