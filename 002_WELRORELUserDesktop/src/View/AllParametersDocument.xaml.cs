/*
 * User control with no code of its own; InitializeComponent in the constructor builds everything
 * from the paired XAML.
 */
using System.Windows.Controls;
using System.Windows;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for AllParametersDocument.xaml
    /// </summary>
    public partial class AllParametersDocument : UserControl
    {
        public AllParametersDocument()
        {
            InitializeComponent();
        }
    }
}
