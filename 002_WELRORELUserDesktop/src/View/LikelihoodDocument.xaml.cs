using System.Windows.Controls;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for LikelihoodDocument.xaml
    /// </summary>
    public partial class LikelihoodDocument : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public LikelihoodDocument()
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
