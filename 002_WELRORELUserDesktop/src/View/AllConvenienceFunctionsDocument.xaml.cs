/*
 * User control whose entire content is defined in its XAML, loaded by InitializeComponent in the
 * constructor; it adds no logic of its own.
 */
using System.Windows.Controls;
using System.Windows;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for AllConvenienceFunctionsDocument.xaml
    /// </summary>
    public partial class AllConvenienceFunctionsDocument : UserControl
    {
        public AllConvenienceFunctionsDocument()
        {
            InitializeComponent();
        }
    }
}
