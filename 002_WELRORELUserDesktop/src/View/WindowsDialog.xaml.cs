namespace WELROREL.User.Desktop.View;

/// <summary>
/// Interaction logic for WindowsDialog.xaml
/// </summary>
public partial class WindowsDialog : Window
{
    public WindowsDialog()
    {
        // Loads the XAML: the open documents with their activate and close buttons.
        InitializeComponent();
    }
}
