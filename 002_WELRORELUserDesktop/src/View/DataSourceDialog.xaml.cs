using System.Windows;
namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for DataSourceDialog.xaml
    /// </summary>
    public partial class DataSourceDialog : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public DataSourceDialog()
        {
            InitializeComponent();
        }
    }
}
