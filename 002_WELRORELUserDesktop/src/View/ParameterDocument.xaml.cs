namespace WELROREL.User.Desktop.View;

/// <summary>
/// Interaction logic for ParameterDocument.xaml
/// </summary>
public partial class ParameterDocument : UserControl
{
    public ParameterDocument()
    {
        // Loads the XAML layout; the last two rows split the leftover height equally between the
        // lists.
        InitializeComponent();
    }

    /// <summary>
    /// Opens the reference's document on a double-click. The item handles the mouse-down itself, so
    /// an input binding on the list never sees a double-click on an item.
    /// </summary>
    private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var listViewItem = (ListViewItem)sender;
        UserCommands.OpenDocument.Execute(listViewItem.DataContext, listViewItem);
    }
}
