namespace WELROREL.User.Desktop.View.Tools;

/// <summary>
/// Interaction logic for IssuesTool.xaml
/// </summary>
public partial class IssuesTool : UserControl
{
    public IssuesTool()
    {
        // Loads the XAML, which holds only an empty grid.
        InitializeComponent();
    }
}
