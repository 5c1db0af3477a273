using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// A descendant of FragmentTargetBase that enables navigation
/// of DataGrid contents.
/// </summary>
public class DataGridFragmentTarget : FragmentTargetBase
{
  public static readonly DependencyProperty DataGridProperty =
    DependencyProperty.Register("DataGrid", typeof(DataGrid), typeof(DataGridFragmentTarget),
      new PropertyMetadata(null));

  public DataGrid DataGrid
  {
    get => (DataGrid)GetValue(DataGridProperty);
    set => SetValue(DataGridProperty, value);
  }

  public override void SetFocus(object fragment)
  {
    // A fragment is expected to be a 3-tuple whose second element
    // is the item to select in the DataGrid.
    if (fragment is ITuple { Length: 3 } fragmentTuple &&
        fragmentTuple[1] is object identifierValue)
    {
      // Items are matched with Equals against the identifier, so only items equal to that value
      // can match; the first match wins. With no match, the selection is left as it was.
      foreach (var item in DataGrid.Items)
      {
        if (item.Equals(identifierValue))
        {
          DataGrid.SelectedItem = item;
          break;
        }
      }
    }
    // Focus is given even when the fragment is not a 3-tuple or nothing matched.
    DataGrid.Focus();
  }

  /// <summary>
  /// Freezable cloning requires a fresh instance of the concrete type.
  /// </summary>
  protected override Freezable CreateInstanceCore()
  {
    return new DataGridFragmentTarget();
  }
}
