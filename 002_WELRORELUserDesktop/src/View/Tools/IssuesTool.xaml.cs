namespace WELROREL.User.Desktop.View.Tools;

/// <summary>
/// Interaction logic for IssuesTool.xaml
/// </summary>
public partial class IssuesTool : UserControl
{
    public IssuesTool()
    {
        // Loads the XAML: the list of the workspace's issues.
        InitializeComponent();
    }
}
