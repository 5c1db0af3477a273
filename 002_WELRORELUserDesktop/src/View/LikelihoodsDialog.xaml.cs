using System.Windows;

namespace WELROREL.User.Desktop.View
{
    /// <summary>
    /// Interaction logic for LikelihoodsDialog.xaml
    /// </summary>
    public partial class LikelihoodsDialog : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null before it.
        /// </summary>
        public LikelihoodsDialog()
        {
            InitializeComponent();
        }
    }
}
