/*
 * Freezable that pairs a Key string with a Message string, both defaulting to empty, so error
 * texts can be declared as XAML objects. CreateInstanceCore supplies the new instance that
 * Freezable needs when cloning.
 */
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

public class ErrorMessage : Freezable
{
  public static readonly DependencyProperty KeyProperty =
    DependencyProperty.Register("Key", typeof(string), typeof(ErrorMessage),
    new PropertyMetadata(string.Empty));

  public string Key
  {
    get => (string)GetValue(KeyProperty);
    set => SetValue(KeyProperty, value);
  }

  public static readonly DependencyProperty MessageProperty =
  DependencyProperty.Register("Message", typeof(string), typeof(ErrorMessage),
  new PropertyMetadata(string.Empty));

  // The body of the error message.
  public string Message
  {
    get => (string)GetValue(MessageProperty);
    set => SetValue(MessageProperty, value);
  }

  protected override Freezable CreateInstanceCore()
  {
    return new ErrorMessage();
  }
}
