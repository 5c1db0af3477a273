using System.Windows;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public AboutDialog()
        {
            InitializeComponent();
        }
    }
}
