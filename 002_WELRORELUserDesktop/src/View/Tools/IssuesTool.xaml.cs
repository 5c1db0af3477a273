namespace WELROREL.User.Desktop.View.Tools;

/// <summary>
/// Interaction logic for IssuesTool.xaml
/// </summary>
public partial class IssuesTool : UserControl
{
    public IssuesTool()
    {
        // Loads the XAML: the list of the workspace's issues.
        InitializeComponent();
    }

    /// <summary>
    /// Opens the issue's source on a double-click. The item handles the mouse-down itself, so an
    /// input binding on the list never sees a double-click on an item.
    /// </summary>
    private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var listViewItem = (ListViewItem)sender;
        UserCommands.OpenDocument.Execute(listViewItem.DataContext, listViewItem);
    }
}
