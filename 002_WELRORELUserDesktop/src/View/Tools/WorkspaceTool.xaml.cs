/*
 * Code-behind for the workspace tree: a right-click selects the item under the pointer, and the
 * context menu opens below its element for keyboard use or at the mouse otherwise.
 */
using System.Reflection;
using System.Windows.Controls.Primitives;
using WELROREL.User.Desktop.Helpers;

namespace WELROREL.User.Desktop.View.Tools;

/// <summary>
/// Interaction logic for WorkspaceTool.xaml
/// </summary>
public partial class WorkspaceTool : UserControl
{
    /// <summary>
    /// The element a context menu belongs to is a non-public property of ContextMenuEventArgs, read
    /// here by reflection.
    /// </summary>
    private static readonly PropertyInfo TargetElementProperty = typeof(ContextMenuEventArgs).GetProperty("TargetElement", BindingFlags.NonPublic | BindingFlags.Instance);

    public WorkspaceTool()
    {
        InitializeComponent();
    }

    private void TreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (TargetElementProperty.GetValue(e) is DependencyObject element)
        {
            // Both cursor values are -1 when the menu is opened without the mouse, e.g. by
            // keyboard.
            if (e.CursorLeft == -1 && e.CursorTop == -1)
            {
                ContextMenuService.SetPlacement(element, PlacementMode.Bottom);
            }
            else
            {
                ContextMenuService.SetPlacement(element, PlacementMode.MousePoint);
            }
        }
    }

    private void TreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var treeViewItem = TreeHelper.FindParentOrDefault<TreeViewItem>((DependencyObject)e.OriginalSource);
        if (treeViewItem != null)
        {
            treeViewItem.IsSelected = true;
        }
    }
}
