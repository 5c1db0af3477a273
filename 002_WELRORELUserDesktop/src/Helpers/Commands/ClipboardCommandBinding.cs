using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers.Commands;

/// <summary>
/// This binds a routed command to RelayCommand, which fills a DataObject. The data object reaches
/// the clipboard only after a successful run.
/// </summary>
public class ClipboardCommandBinding : CommandBindingBase
{
    public static readonly DependencyProperty RelayCommandProperty =
        DependencyProperty.Register(
            "RelayCommand",
            typeof(ICommand),
            typeof(ClipboardCommandBinding),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ExceptionMessageProperty =
        DependencyProperty.Register(
            "ExceptionMessage",
            typeof(ExceptionMessage),
            typeof(ClipboardCommandBinding),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ValidationErrorMessageProperty =
        DependencyProperty.Register(
            "ValidationErrorMessage",
            typeof(ValidationErrorMessage),
            typeof(ClipboardCommandBinding),
            new PropertyMetadata(null));

    /// <summary>
    /// Initializes a new instance of the <see cref="ClipboardCommandBinding"/> class.
    /// </summary>
    public ClipboardCommandBinding()
    {
        CommandBinding.CanExecute += (_, e) => {
            // A fresh, empty DataObject stands in for the real one, which exists only at
            // execution. A null command keeps the binding disabled.
            e.CanExecute = RelayCommand?.CanExecute(new DataObject()) ?? false;
        };

        CommandBinding.Executed += (_, e) => {
            var dataObject = new DataObject();
            // The clipboard is written only when ExecuteCommand returns true. Otherwise the
            // clipboard keeps its previous content.
            if (ExecuteCommand(RelayCommand, ExceptionMessage, ValidationErrorMessage, dataObject)) {
                // Passing true keeps the data on the clipboard after the application exits.
                System.Windows.Clipboard.SetDataObject(dataObject, true);
            }
        };
    }

    /// <summary>
    /// Gets or sets the command that fills the clipboard data object.
    /// </summary>
    public ICommand RelayCommand {
        get => (ICommand)GetValue(RelayCommandProperty);
        set => SetValue(RelayCommandProperty, value);
    }

    /// <summary>
    /// Gets or sets the message shown when the command throws an exception.
    /// </summary>
    public ExceptionMessage ExceptionMessage {
        get => (ExceptionMessage)GetValue(ExceptionMessageProperty);
        set => SetValue(ExceptionMessageProperty, value);
    }

    /// <summary>
    /// Gets or sets the message shown when the command reports a validation error.
    /// </summary>
    public ValidationErrorMessage ValidationErrorMessage {
        get => (ValidationErrorMessage)GetValue(ValidationErrorMessageProperty);
        set => SetValue(ValidationErrorMessageProperty, value);
    }

    /// <summary>
    /// Freezable cloning requires an instance of this same type.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new ClipboardCommandBinding();
}
