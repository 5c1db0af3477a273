using System.Windows.Controls;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for EstimateDocument.xaml
    /// </summary>
    public partial class EstimateDocument : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public EstimateDocument()
        {
            InitializeComponent();
        }
    }
}
