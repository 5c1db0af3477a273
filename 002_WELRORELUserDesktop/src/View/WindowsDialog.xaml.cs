namespace WELROREL.User.Desktop.View;

/// <summary>
/// Interaction logic for WindowsDialog.xaml
/// </summary>
public partial class WindowsDialog : Window
{
    public WindowsDialog()
    {
        // Loads the XAML; the window content is only an empty grid.
        InitializeComponent();
    }
}
