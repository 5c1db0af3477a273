/*
 * Exposes the Multiselect and ShowReadOnly options of the wrapped open-file dialog as dependency
 * properties, so they can be set or bound in markup and are copied onto Dialog.
 */
using System.Windows;
using Microsoft.Win32;

namespace WELROREL.User.Desktop.Helpers;

public class OpenDialog : FileDialog<OpenFileDialog>
{
  /// <summary>
  /// The callback copies each new value onto Dialog, but it runs only when the value changes, so
  /// the dialog keeps its own setting until one is assigned.
  /// </summary>
  public static readonly DependencyProperty MultiselectProperty =
    DependencyProperty.Register(nameof(Multiselect), typeof(bool), typeof(OpenDialog),
      new PropertyMetadata((sender, e) => ((OpenDialog) sender).Dialog.Multiselect = (bool) e.NewValue));

  public static readonly DependencyProperty ShowReadOnlyProperty =
    DependencyProperty.Register(nameof(ShowReadOnly), typeof(bool), typeof(OpenDialog),
      new PropertyMetadata((sender, e) => ((OpenDialog) sender).Dialog.ShowReadOnly = (bool) e.NewValue));

  public bool Multiselect
  {
    get => (bool) GetValue(MultiselectProperty);
    set => SetValue(MultiselectProperty, value);
  }

  public bool ShowReadOnly
  {
    get => (bool) GetValue(ShowReadOnlyProperty);
    set => SetValue(ShowReadOnlyProperty, value);
  }

  protected override Freezable CreateInstanceCore() => new OpenDialog();
}
