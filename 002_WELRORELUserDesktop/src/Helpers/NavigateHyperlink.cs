using System.Diagnostics;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Provides an attached property to navigate a <see cref="Hyperlink"/> in the default web browser.
/// </summary>
public static class NavigateHyperlink
{
  public static readonly DependencyProperty InBrowserProperty =
    DependencyProperty.RegisterAttached("InBrowser", typeof(bool), typeof(NavigateHyperlink),
      new PropertyMetadata(false, InBrowserPropertyChanged));

  /// <summary>
  /// Gets the value of <see cref="InBrowserProperty"/>.
  /// </summary>
  /// <param name="target">Object to get value from.</param>
  /// <returns>Value of attached property.</returns>
  public static bool GetInBrowser(UIElement target)
  {
    return (bool) target.GetValue(InBrowserProperty);
  }

  /// <summary>
  /// Sets the value of <see cref="InBrowserProperty"/>.
  /// </summary>
  /// <param name="target">Object to get value from.</param>
  /// <param name="value">Value to set for the attached property.</param>
  public static void SetInBrowser(UIElement target, bool value)
  {
    target.SetValue(InBrowserProperty, value);
  }

  /// <summary>
  /// RequestNavigate bubbles, so setting this on a container also catches hyperlinks nested inside
  /// it. Only an explicit false removes the handler.
  /// </summary>
  private static void InBrowserPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is not UIElement element) return;

    if (e.NewValue is bool toggle && !toggle)
      element.RemoveHandler(Hyperlink.RequestNavigateEvent,
        new RequestNavigateEventHandler(OpenLinkInDefaultBrowser));
    else
      element.AddHandler(Hyperlink.RequestNavigateEvent,
        new RequestNavigateEventHandler(OpenLinkInDefaultBrowser));
  }

  /// <summary>
  /// Only events whose source is a Hyperlink are handled. UseShellExecute makes the shell open the
  /// URI with the default browser instead of trying to start it as an executable.
  /// </summary>
  private static void OpenLinkInDefaultBrowser(object sender, RequestNavigateEventArgs e)
  {
    if (e.Source is Hyperlink link)
      Process.Start(new ProcessStartInfo(link.NavigateUri.ToString()) {UseShellExecute = true});
  }
}
