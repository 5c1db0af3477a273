using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Provides formatting that can be applied to <see cref="FormattedTextBlock"/> elements.
/// </summary>
public class ParameterFormatItem : FormatItemBase
{
  /// <summary>
  /// Identifies the <see cref="Path"/> dependency property.
  /// </summary>
  public static readonly DependencyProperty PathProperty =
    DependencyProperty.Register("Path", typeof(PropertyPath), typeof(ParameterFormatItem));

  /// <summary>
  /// Gets or sets the path of an object's property to bind to this parameter.
  /// </summary>
  public PropertyPath Path
  {
    get => (PropertyPath) GetValue(PathProperty);
    set => SetValue(PathProperty, value);
  }

  /// <summary>
  /// The parameter becomes the binding source and Path is evaluated against it. A path that does
  /// not resolve yields null instead of throwing.
  /// </summary>
  public override object? GetFormatValue(object parameter)
  {
    return PathEvaluator.GetValue(parameter, Path);
  }

  protected override Freezable CreateInstanceCore() => new ParameterFormatItem();
}
