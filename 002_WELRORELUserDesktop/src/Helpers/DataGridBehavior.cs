/*
 * Attached properties that add behaviour to a DataGrid and its row headers from XAML: a pending
 * row edit is cancelled when the grid unloads, a command runs with the row's item when a row
 * header is double-clicked, and each copied clipboard row gets a leading header cell. Each
 * property's change callback adds or removes an event handler or input binding, so a behaviour is
 * active only while its property holds a value. The static constructor also makes Backspace invoke
 * DataGrid.DeleteCommand on every DataGrid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using PropertyPath = System.Windows.PropertyPath;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Defines XAML attached properties and command handlers for DataGrid.
/// </summary>
public static class DataGridBehavior
{
  #region CancelEditsOnUnload Attached Property
  /// <summary>
  /// Defaults to false. Changing it to true subscribes DataGridUnloaded, and changing it back
  /// unsubscribes, so a grid never gets the handler twice.
  /// </summary>
  public static readonly DependencyProperty CancelEditsOnUnloadProperty =
    DependencyProperty.RegisterAttached("CancelEditsOnUnload", typeof(bool), typeof(DataGridBehavior),
                                        new PropertyMetadata(false, CancelEditsOnUnloadPropertyChanged));

  public static bool GetCancelEditsOnUnload(DataGrid target)
    => (bool)target.GetValue(CancelEditsOnUnloadProperty);
  public static void SetCancelEditsOnUnload(DataGrid target, bool value)
    => target.SetValue(CancelEditsOnUnloadProperty, value);

  private static void CancelEditsOnUnloadPropertyChanged(DependencyObject d,
                                                         DependencyPropertyChangedEventArgs e)
  {
    // A value set on anything other than a DataGrid is stored but has no effect.
    if (d is DataGrid grid)
    {
      if (e.OldValue is true)
        grid.Unloaded -= DataGridUnloaded;
      if (e.NewValue is true)
        grid.Unloaded += DataGridUnloaded;
    }
  }

  /// <summary>
  /// Discards a row edit that is still in progress, so an unloaded grid does not leave an
  /// uncommitted edit on its item.
  /// </summary>
  private static void DataGridUnloaded(object sender, RoutedEventArgs e)
  {
    if (sender is DataGrid grid)
      grid.CancelEdit(DataGridEditingUnit.Row);
  }
  #endregion

  #region RowActivationCommand Attached Property
  /// <summary>
  /// Set on a DataGridRowHeader. A left double-click on the header runs the command, passing the
  /// owning row's Item as the parameter.
  /// </summary>
  public static readonly DependencyProperty RowActivationCommandProperty =
    DependencyProperty.RegisterAttached("RowActivationCommand", typeof(ICommand), typeof(DataGridBehavior),
                                        new PropertyMetadata(null, RowActivationCommandPropertyChanged));

  public static ICommand GetRowActivationCommand(DataGridRowHeader target)
    => (ICommand)target.GetValue(RowActivationCommandProperty);
  public static void SetRowActivationCommand(DataGridRowHeader target, ICommand value)
    => target.SetValue(RowActivationCommandProperty, value);

  /// <summary>
  /// Private storage for the MouseBinding created for a header. Later changes can then remove it or
  /// swap its command without searching InputBindings.
  /// </summary>
  private static readonly DependencyProperty RowActivationInputBindingProperty =
    DependencyProperty.RegisterAttached("RowActivationInputBinding", typeof(InputBinding), typeof(DataGridBehavior));

  /// <summary>
  /// Runs once before the class is first used. From then on, Backspace with no modifiers invokes
  /// DataGrid.DeleteCommand on every DataGrid.
  /// </summary>
  static DataGridBehavior()
  {
    CommandManager.RegisterClassInputBinding(typeof(DataGrid),
      new KeyBinding(DataGrid.DeleteCommand, Key.Back, ModifierKeys.None));
  }

  private static void RowActivationCommandPropertyChanged(DependencyObject d,
                                                          DependencyPropertyChangedEventArgs e)
  {
    if (d is DataGridRowHeader header)
    {
      // There are three cases. Clearing the command removes and forgets the stored binding.
      // Setting it for the first time creates a binding. Replacing one command with another only
      // updates the existing binding's Command.
      if (e.OldValue is not null && e.NewValue is null)
      {
        header.InputBindings.Remove((InputBinding)header.GetValue(RowActivationInputBindingProperty));
        header.SetValue(RowActivationInputBindingProperty, null);
      }
      else if (e.OldValue is null && e.NewValue is not null)
      {
        MouseBinding binding = new(e.NewValue as ICommand, new MouseGesture(MouseAction.LeftDoubleClick));
        // CommandParameter is bound rather than assigned, so it follows later changes to the row's
        // Item.
        BindingOperations.SetBinding(binding, MouseBinding.CommandParameterProperty, new Binding
        {
          // DataGridRow.Item determines which item the activated row header belongs to.
          Source = header.FindParentOrDefault<DataGridRow>(),
          Path = new PropertyPath("Item"),
        });
        // The binding is stored before it is added, so a later change can find this exact
        // instance.
        header.SetValue(RowActivationInputBindingProperty, binding);
        header.InputBindings.Add(binding);
      }
      else if (e.NewValue is not null)
      {
        ((MouseBinding)header.GetValue(RowActivationInputBindingProperty)).Command = (ICommand)e.NewValue;
      }
    }
  }
  #endregion

  #region ClipboardRowHeader Attached Property
  /// <summary>
  /// Holds a property path that is evaluated on each row's item. The result becomes the first cell
  /// of that row's clipboard text.
  /// </summary>
  public static readonly DependencyProperty ClipboardRowHeaderProperty =
    DependencyProperty.RegisterAttached("ClipboardRowHeader", typeof(PropertyPath), typeof(DataGridBehavior),
                                        new PropertyMetadata(null, ClipboardRowHeaderPropertyChanged));

  public static PropertyPath GetClipboardRowHeader(DataGrid target)
    => (PropertyPath)target.GetValue(ClipboardRowHeaderProperty);
  public static void SetClipboardRowHeader(DataGrid target, PropertyPath value)
    => target.SetValue(ClipboardRowHeaderProperty, value);

  private static void ClipboardRowHeaderPropertyChanged(DependencyObject d,
                                                        DependencyPropertyChangedEventArgs e)
  {
    if (d is DataGrid grid)
    {
      // The subscription changes only on null/non-null transitions. Switching between two paths
      // keeps the handler, which reads the current path each time a row is copied.
      if (e.OldValue is not null && e.NewValue is null)
        grid.CopyingRowClipboardContent -= AddRowHeaderToClipboardContent;
      else if (e.OldValue is null && e.NewValue is not null)
        grid.CopyingRowClipboardContent += AddRowHeaderToClipboardContent;
    }
  }

  private static void AddRowHeaderToClipboardContent(object sender,
                                                     DataGridRowClipboardEventArgs e)
  {
    if (sender is DataGrid grid)
    {
      // The column header line gets an empty leading cell, so the column titles stay aligned above
      // the data columns.
      if (e.IsColumnHeadersRow)
      {
        e.ClipboardRowContent.Insert(0, new DataGridClipboardCellContent(null, null, string.Empty));
      }
      else
      {
        // For example, with path Name and an item whose Name is "A1", the copied row starts with
        // "A1". A null result gives an empty cell.
        var rowHeader = PathEvaluator.GetValue(e.Item, GetClipboardRowHeader(grid));
        e.ClipboardRowContent.Insert(0, new DataGridClipboardCellContent(rowHeader, null, rowHeader?.ToString() ?? string.Empty));
      }
    }
  }
  #endregion
}
