using System.Windows.Controls;
using System.Windows;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for AllConvenienceFunctionsDocument.xaml
    /// </summary>
    public partial class AllConvenienceFunctionsDocument : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public AllConvenienceFunctionsDocument()
        {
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
}
