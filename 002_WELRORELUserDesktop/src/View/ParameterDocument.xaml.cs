namespace WELROREL.User.Desktop.View;

/// <summary>
/// Interaction logic for ParameterDocument.xaml
/// </summary>
public partial class ParameterDocument : UserControl
{
    public ParameterDocument()
    {
        // Loads the XAML layout; the last two rows split the leftover height equally between the
        // lists.
        InitializeComponent();
    }
}
