using System.Windows.Forms;

namespace WELROREL.User.Desktop.Helpers.Commands;

/// <summary>
/// Represents the cancel button of a task dialog.
/// </summary>
public class CancelButton : TaskDialogButtonBase
{
    /// <summary>
    /// Casts this <see cref="CancelButton"/> to a <see cref="TaskDialogButton"/> instance.
    /// </summary>
    public override TaskDialogButton ToButton() {
        var button = TaskDialogButton.Cancel;

        // The tag lets the caller map the clicked button back to a DialogResult.
        button.Tag = DialogResult.Cancel;

        return button;
    }

    protected override Freezable CreateInstanceCore() => new CancelButton();
}
