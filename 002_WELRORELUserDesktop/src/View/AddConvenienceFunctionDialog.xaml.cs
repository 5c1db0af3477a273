/*
 * Dialog window for adding a convenience function; all its content comes from the paired XAML
 * loaded by InitializeComponent.
 */
using System.Windows;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for AddConvenienceFunctionDialog.xaml
    /// </summary>
    public partial class AddConvenienceFunctionDialog : Window
    {
        public AddConvenienceFunctionDialog()
        {
            InitializeComponent();
        }
    }
}
