namespace WELROREL.User.Desktop.View;

/// <summary>
/// Interaction logic for OptimizerSettingsDocument.xaml
/// </summary>
public partial class OptimizerSettingsDocument : UserControl
{
    public OptimizerSettingsDocument()
    {
        // Creates the named controls declared in the XAML; they stay null before this call.
        InitializeComponent();
    }
}
