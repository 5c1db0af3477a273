using System.Windows;
using System.Windows.Controls;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Provides a means to store a <see cref="MenuItem"/> into a <see cref="ResourceDictionary"/>.
/// </summary>
public class MenuItemTemplate : CompositeMenuItem
{
  /// <summary>
  /// Freezable needs each subclass to create its own type here, so clones stay MenuItemTemplate
  /// instances.
  /// </summary>
  protected override Freezable CreateInstanceCore() => new MenuItemTemplate();
}
