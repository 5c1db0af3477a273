using System.Windows;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for AddParameterDialog.xaml
    /// </summary>
    public partial class AddParameterDialog : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public AddParameterDialog()
        {
            InitializeComponent();
        }
    }
}
