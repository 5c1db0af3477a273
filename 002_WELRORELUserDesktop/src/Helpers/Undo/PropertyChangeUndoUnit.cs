/*
 * Undoes a dependency property change by setting the saved value on the element, then gives the
 * element keyboard focus unless focus already lies within it.
 */
#nullable disable

using System.Windows;
using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers.Undo;

public class PropertyChangeUndoUnit(
    DependencyProperty property,
    FrameworkElement target,
    object oldValue) : IUndoUnit
{
    private readonly DependencyProperty property = property;
    private readonly FrameworkElement target = target;
    private readonly object oldValue = oldValue;

    public void Dispose()
    {
    }

    public void Do()
    {
        target.SetValue(property, oldValue);

        if (!target.IsKeyboardFocusWithin)
        {
            _ = Keyboard.Focus(target);
        }
    }

    public void OnNextAdd()
    {
    }
}
