using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers;

public static partial class InputFilter
{
  /// <summary>
  /// When true, typed or pasted text with any character outside 0-9 is rejected. When false, both
  /// handlers are detached.
  /// </summary>
  public static readonly DependencyProperty RestrictToDigitsProperty =
    DependencyProperty.RegisterAttached("RestrictToDigits", typeof(bool), typeof(InputFilter),
      new PropertyMetadata(false, RestrictToDigitsPropertyChanged));

  /// <summary>
  /// Gets the value of <see cref="RestrictToDigitsProperty"/>.
  /// </summary>
  /// <param name="target">Object to get value from.</param>
  /// <returns>Value of attached property.</returns>
  public static bool GetRestrictToDigits(TextBox target)
  {
    return (bool) target.GetValue(RestrictToDigitsProperty);
  }

  /// <summary>
  /// Sets the value of <see cref="RestrictToDigitsProperty"/>.
  /// </summary>
  /// <param name="target">Object to get value from.</param>
  /// <param name="value">Value to set for the attached property.</param>
  public static void SetRestrictToDigits(TextBox target, bool value)
  {
    target.SetValue(RestrictToDigitsProperty, value);
  }

  /// <summary>
  /// Matches a single non-digit anywhere, so a whole input chunk is rejected rather than trimmed.
  /// "12a" is blocked entirely, and "123" passes.
  /// </summary>
  [GeneratedRegex("[^0-9]", RegexOptions.Compiled)]
  private static partial Regex NonDigitRegex();

  private static void RestrictToDigitsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is not TextBox textBox) return;

    if (e.NewValue is bool restrict && restrict)
    {
      textBox.PreviewTextInput += HandleNonDigitInput;
      textBox.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(HandlePastingNonDigitInput));
    }
    else
    {
      // Delegates to the same static method compare equal, so a new delegate instance removes the
      // one added earlier.
      textBox.PreviewTextInput -= HandleNonDigitInput;
      textBox.RemoveHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(HandlePastingNonDigitInput));
    }
  }

  private static void HandleNonDigitInput(object sender, TextCompositionEventArgs e)
  {
    e.Handled = NonDigitRegex().IsMatch(e.Text);
  }

  private static void HandlePastingNonDigitInput(object sender, DataObjectPastingEventArgs e)
  {
    // Only string clipboard data is checked. Other formats pass through untouched. Handled would
    // not stop the paste, so it is cancelled.
    if (e.DataObject.TryGetData<string>(out var pastedText) && NonDigitRegex().IsMatch(pastedText))
      e.CancelCommand();
  }
}
