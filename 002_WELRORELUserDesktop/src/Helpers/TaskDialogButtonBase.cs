/*
 * Base for XAML button items that each produce a Windows Forms task dialog button on demand.
 */
using System.Windows;
using System.Windows.Forms;

namespace WELROREL.User.Desktop.Helpers;

public abstract class TaskDialogButtonBase : Freezable
{
    public abstract TaskDialogButton ToButton();
}
