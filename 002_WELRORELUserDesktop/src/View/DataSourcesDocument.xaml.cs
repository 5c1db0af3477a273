using System.Windows;
using System.Windows.Controls;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for DataSourcesDocument.xaml
    /// </summary>
    public partial class DataSourcesDocument : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public DataSourcesDocument()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Edits the data source on a double-click. The item handles the mouse-down itself, so
        /// an input binding on the list never sees a double-click on an item.
        /// </summary>
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var listViewItem = (ListViewItem)sender;
            UserCommands.EditDataSource.Execute(null, listViewItem);
        }
    }
}
