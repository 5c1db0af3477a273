using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Base class for objects that can receive focus as the target of a fragment navigation.
/// </summary>
public abstract class FragmentTargetBase : Freezable
{
  /// <summary>
  /// Identifies the <see cref="TargetName"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty TargetNameProperty =
    DependencyProperty.Register("TargetName", typeof(string), typeof(FragmentTargetBase));

  /// <summary>
  /// Gets or sets the name used to identify this object when the target fragment is specified.
  /// </summary>
  public string? TargetName
  {
    get => (string?) GetValue(TargetNameProperty);
    set => SetValue(TargetNameProperty, value);
  }

  /// <summary>
  /// Called with the fragment being navigated to. Each implementation decides how it takes focus
  /// for that fragment.
  /// </summary>
  public abstract void SetFocus(object fragment);
}
