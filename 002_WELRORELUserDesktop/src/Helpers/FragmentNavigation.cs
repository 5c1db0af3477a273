using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace WELROREL.User.Desktop.Helpers;

using Adapters;

/// <summary>
/// Provides an attached property that ties navigation to a fragment identifier to a document.
/// </summary>
public static class FragmentNavigation
{
  /// <summary>
  /// The handler is cached on the element so the same delegate instance can later be removed from
  /// the old document. A fresh lambda would not unsubscribe.
  /// </summary>
  private static readonly DependencyProperty HandlerProperty =
    DependencyProperty.RegisterAttached("Handler", typeof(EventHandler<NavigateEventArgs>), typeof(FragmentNavigation), new PropertyMetadata(null));

  public static readonly DependencyProperty ForDocumentProperty =
    DependencyProperty.RegisterAttached("ForDocument", typeof(UserDocument), typeof(FragmentNavigation),
      new PropertyMetadata(null, ForDocumentPropertyChanged));

  /// <summary>
  /// Gets the value of <see cref="ForDocumentProperty"/>.
  /// </summary>
  /// <param name="target">Object to get value from.</param>
  /// <returns>Value of attached property.</returns>
  public static UserDocument GetForDocument(UIElement target)
  {
    return (UserDocument) target.GetValue(ForDocumentProperty);
  }

  /// <summary>
  /// Sets the value of <see cref="ForDocumentProperty"/>.
  /// </summary>
  /// <param name="target">Object to get value from.</param>
  /// <param name="value">Value to set for the attached property.</param>
  public static void SetForDocument(UIElement target, UserDocument value)
  {
    target.SetValue(ForDocumentProperty, value);
  }

  /// <summary>
  /// Moves the navigation subscription from the previous document to the new one. Setting the
  /// property to null only unsubscribes.
  /// </summary>
  private static void ForDocumentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is not UIElement element) return;

    if (e.OldValue is UserDocument oldDocument)
      oldDocument.FragmentNavigationRequested -= (EventHandler<NavigateEventArgs>) element.GetValue(HandlerProperty);
    if (e.NewValue is UserDocument newDocument)
    {
      var handler = (EventHandler<NavigateEventArgs>?) element.GetValue(HandlerProperty);
      if (handler == null)
      {
        // The element's subtree is searched each time the event fires, so the element that owns
        // the GoToFragment binding may appear after the document is set.
        handler = (_, e) =>
        {
          if (FindFirstChildWithBinding(element) is IInputElement inputElement) UserCommands.GoToFragment.Execute(e.Fragment, inputElement);
        };
        element.SetValue(HandlerProperty, handler);
      }
      newDocument.FragmentNavigationRequested += handler;
    }
  }

  /// <summary>
  /// Depth-first search of the visual tree. Returns the element itself if it binds GoToFragment,
  /// otherwise the first matching descendant in child order, or null when there is none.
  /// </summary>
  private static DependencyObject? FindFirstChildWithBinding(DependencyObject element)
  {
    if (element is UIElement uielement && uielement.CommandBindings.OfType<CommandBinding>().Any(b => b.Command == UserCommands.GoToFragment))
      return uielement;

    var numChildren = VisualTreeHelper.GetChildrenCount(element);
    for (var i = 0; i < numChildren; ++i)
    {
      var result = FindFirstChildWithBinding(VisualTreeHelper.GetChild(element, i));
      if (result != null) return result;
    }

    return null;
  }
}
