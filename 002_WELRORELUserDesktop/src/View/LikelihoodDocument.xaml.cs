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
    }
}
