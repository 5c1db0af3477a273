namespace WELROREL.User.Desktop.View;

/// <summary>
/// Interaction logic for OptionsDialog.xaml
/// </summary>
public partial class OptionsDialog : Window
{
    public OptionsDialog()
    {
        // Builds the name field from the XAML; the window then sizes itself to that content.
        InitializeComponent();
    }
}
