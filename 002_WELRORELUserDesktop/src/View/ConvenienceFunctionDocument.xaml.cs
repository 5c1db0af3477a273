/*
 * User control defined wholly by its XAML; the constructor only calls InitializeComponent, which
 * must run before any named element is used.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for ConvenienceFunctionDocument.xaml
    /// </summary>
    public partial class ConvenienceFunctionDocument : UserControl
    {
        public ConvenienceFunctionDocument()
        {
            InitializeComponent();
        }
    }
}
