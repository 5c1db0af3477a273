namespace WELROREL.User.Desktop.View;

/// <summary>
/// Interaction logic for OptionsDialog.xaml
/// </summary>
public partial class OptionsDialog : Window
{
    public OptionsDialog()
    {
        // Builds the options fields from the XAML; the window then sizes itself to that content.
        InitializeComponent();
    }
}
