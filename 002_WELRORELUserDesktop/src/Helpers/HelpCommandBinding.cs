using System.Windows;
using System.Windows.Input;
using WinForms = System.Windows.Forms;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Provides a binding for the <see cref="ApplicationCommands.Help"/> command.
/// </summary>
public class HelpCommandBinding : CommandBindingBase
{
  /// <summary>
  /// Identifies the <see cref="HelpAction"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty HelpActionProperty =
    DependencyProperty.Register("HelpAction", typeof(WinForms.HelpNavigator), typeof(HelpCommandBinding),
      new PropertyMetadata(WinForms.HelpNavigator.KeywordIndex));

  public HelpCommandBinding()
  {
    // Help is always reported as available. When nothing has keyboard focus, the executed handler
    // does nothing.
    CommandBinding.CanExecute += (_, e) => e.CanExecute = true;
    CommandBinding.Executed += (_, _) =>
    {
      if (System.Windows.Input.Keyboard.FocusedElement is not DependencyObject element) return;

      var url = ContextualHelp.GetUrl(element);
      var keyword = ContextualHelp.GetKeyword(element);

      // With KeywordIndex but no keyword on the focused element, the table of contents is shown
      // instead, so the help file still opens. Other navigators ignore the keyword and get an
      // empty string.
      if (HelpAction == WinForms.HelpNavigator.KeywordIndex)
      {
        if (keyword is not null)
          WinForms.Help.ShowHelp(null, url, HelpAction, keyword);
        else
          WinForms.Help.ShowHelp(null, url, WinForms.HelpNavigator.TableOfContents, keyword);
      }
      else
        WinForms.Help.ShowHelp(null, url, HelpAction, string.Empty);
    };
  }

  /// <summary>
  /// Gets or sets the type of help that should be shown by the help execution handler.
  /// </summary>
  public WinForms.HelpNavigator HelpAction
  {
    get => (WinForms.HelpNavigator) GetValue(HelpActionProperty);
    set => SetValue(HelpActionProperty, value);
  }

  protected override Freezable CreateInstanceCore() => new HelpCommandBinding();
}
