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
    }
}
