using System.Windows;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Provides a means to evaluate a <see cref="Binding"/> on any object.
/// </summary>
public class PathEvaluator : DependencyObject
{
  /// <summary>
  /// Identifies the <see cref="Value"/> dependency property.
  /// </summary>
  private static readonly DependencyProperty ValueProperty =
    DependencyProperty.Register("Value", typeof(object), typeof(PathEvaluator), new PropertyMetadata(null));

  /// <summary>
  /// Gets or sets the evaluation result.
  /// </summary>
  public object? Value
  {
    get => GetValue(ValueProperty);
    set => SetValue(ValueProperty, value);
  }

  /// <summary>
  /// Evaluates the specified binding path on an object.
  /// </summary>
  /// <param name="source">The object to evaluate the binding on.</param>
  /// <param name="path">The binding path to evaluate.</param>
  /// <returns>The result of the evaluation.</returns>
  public static object? GetValue(object source, PropertyPath path)
  {
    // A throwaway instance serves as the binding target. The binding resolves when it is set, so
    // Value can be read immediately. Each call creates a new evaluator and binding.
    var binding = new Binding {Source = source, Path = path};
    var evaluator = new PathEvaluator();
    BindingOperations.SetBinding(evaluator, ValueProperty, binding);
    return evaluator.Value;
  }
}
