using System.Windows;
using System.Windows.Controls;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Publishes the help text of the highlighted menu item to the nearest enclosing tracking scope.
/// Elements inside that scope can then bind to SelectedHelpText and HasSelectedHelpText.
/// </summary>
public static class MenuTracker
{
  public static readonly DependencyProperty IsTrackingScopeProperty =
    DependencyProperty.RegisterAttached("IsTrackingScope", typeof(bool), typeof(MenuTracker),
      new PropertyMetadata(false, IsTrackingScopePropertyChanged));

  public static readonly DependencyProperty HelpTextProperty =
    DependencyProperty.RegisterAttached("HelpText", typeof(string), typeof(MenuTracker),
      new PropertyMetadata(null));

  public static readonly DependencyProperty SelectedHelpTextProperty;
  public static readonly DependencyProperty HasSelectedHelpTextProperty;

  public static readonly DependencyProperty IsHighlightedProperty =
    DependencyProperty.RegisterAttached("IsHighlighted", typeof(bool), typeof(MenuTracker),
      new PropertyMetadata(false, IsHighlightedPropertyChanged));

  private static readonly DependencyPropertyKey SelectedHelpTextPropertyKey;
  private static readonly DependencyPropertyKey HasSelectedHelpTextPropertyKey;
  /// <summary>
  /// Inherits down the element tree, so a menu item inside a scope can reach the scope element
  /// directly without walking parents.
  /// </summary>
  private static readonly DependencyProperty TrackingScopeProperty;

  /// <summary>
  /// The public identifiers can only be read from their keys after the keys are registered, which
  /// fixes the order of these statements.
  /// </summary>
  static MenuTracker()
  {
    // Both read-only values inherit, so descendants of the scope see the current selection.
    // Changing them requires the private keys, so only this class can set them.
    SelectedHelpTextPropertyKey = DependencyProperty.RegisterAttachedReadOnly("SelectedHelpText", typeof(string),
      typeof(MenuTracker),
      new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
    HasSelectedHelpTextPropertyKey = DependencyProperty.RegisterAttachedReadOnly("HasSelectedHelpText",
      typeof(bool), typeof(MenuTracker), new FrameworkPropertyMetadata(false,
        FrameworkPropertyMetadataOptions.Inherits));
    TrackingScopeProperty = DependencyProperty.RegisterAttached("TrackingScope", typeof(DependencyObject),
      typeof(MenuTracker), new FrameworkPropertyMetadata(null,
        FrameworkPropertyMetadataOptions.Inherits));

    SelectedHelpTextProperty = SelectedHelpTextPropertyKey.DependencyProperty;
    HasSelectedHelpTextProperty = HasSelectedHelpTextPropertyKey.DependencyProperty;
  }

  /// <summary>
  /// Gets the value of <see cref="IsTrackingScopeProperty"/>.
  /// </summary>
  /// <param name="element">Object to get the value from.</param>
  /// <returns>The value of the attached property.</returns>
  public static bool GetIsTrackingScope(FrameworkElement element)
  {
    return (bool) element.GetValue(IsTrackingScopeProperty);
  }

  /// <summary>
  /// Sets the value of <see cref="IsTrackingScopeProperty"/>.
  /// </summary>
  /// <param name="element">Object to set the value for.</param>
  /// <param name="value">Value to assign to the attached property.</param>
  public static void SetIsTrackingScope(FrameworkElement element, bool value)
  {
    element.SetValue(IsTrackingScopeProperty, value);
  }

  /// <summary>
  /// Gets the value of <see cref="HelpTextProperty"/>.
  /// </summary>
  /// <param name="item">Object to get the value from.</param>
  /// <returns>The value of the attached property.</returns>
  public static string GetHelpText(MenuItem item)
  {
    return (string) item.GetValue(HelpTextProperty);
  }

  /// <summary>
  /// Sets the value of <see cref="HelpTextProperty"/>.
  /// </summary>
  /// <param name="item">Object to set the value for.</param>
  /// <param name="value">Value to assign to the attached property.</param>
  public static void SetHelpText(MenuItem item, string value)
  {
    item.SetValue(HelpTextProperty, value);
  }

  /// <summary>
  /// Gets the value of <see cref="SelectedHelpTextProperty"/>.
  /// </summary>
  /// <param name="element">Object to get the value from.</param>
  /// <returns>The value of the attached property.</returns>
  public static string GetSelectedHelpText(FrameworkElement element)
  {
    return (string) element.GetValue(SelectedHelpTextProperty);
  }

  /// <summary>
  /// Gets the value of <see cref="HasSelectedHelpTextProperty"/>.
  /// </summary>
  /// <param name="element">Object to get the value from.</param>
  /// <returns>The value of the attached property.</returns>
  public static bool GetHasSelectedHelpText(FrameworkElement element)
  {
    return (bool) element.GetValue(HasSelectedHelpTextProperty);
  }

  /// <summary>
  /// Gets the value of <see cref="IsHighlightedProperty"/>.
  /// </summary>
  /// <param name="item">Object to get the value from.</param>
  /// <returns>The value of the attached property.</returns>
  public static bool GetIsHighlighted(MenuItem item)
  {
    return (bool) item.GetValue(IsHighlightedProperty);
  }

  /// <summary>
  /// Sets the value of <see cref="IsHighlightedProperty"/>.
  /// </summary>
  /// <param name="item">Object to set the value for.</param>
  /// <param name="value">Value to assign to the attached property.</param>
  public static void SetIsHighlighted(MenuItem item, bool value)
  {
    item.SetValue(IsHighlightedProperty, value);
  }

  /// <summary>
  /// Makes the element its own scope. Clearing the local value lets the element inherit an outer
  /// scope again, if there is one. With nested scopes, the innermost one wins.
  /// </summary>
  private static void IsTrackingScopePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (e.NewValue is bool value && value)
      d.SetValue(TrackingScopeProperty, d);
    else
      d.ClearValue(TrackingScopeProperty);
  }

  /// <summary>
  /// Items with no help text, or outside any scope, change nothing on the scope.
  /// </summary>
  private static void IsHighlightedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d.GetValue(TrackingScopeProperty) is not DependencyObject scope) return;
    if (d.GetValue(HelpTextProperty) is null) return;

    // The flag follows the new highlight state directly. The boxed bool matches the property type.
    scope.SetValue(HasSelectedHelpTextPropertyKey, e.NewValue);

    // On unhighlight the text is cleared rather than set to null, so the scope falls back to any
    // value it inherits.
    if (e.NewValue is true)
      scope.SetValue(SelectedHelpTextPropertyKey, d.GetValue(HelpTextProperty));
    else
      scope.ClearValue(SelectedHelpTextPropertyKey);
  }
}
