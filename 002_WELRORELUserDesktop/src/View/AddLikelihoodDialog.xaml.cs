using System.Windows;
namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for AddLikelihoodDialog.xaml
    /// </summary>
    public partial class AddLikelihoodDialog : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public AddLikelihoodDialog()
        {
            InitializeComponent();
        }

    }
}
