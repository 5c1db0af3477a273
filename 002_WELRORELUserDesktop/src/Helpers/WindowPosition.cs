/*
 * Attached flag for a Window that, while true, reassigns its Left and Top their own current values
 * once the native window has been created. Setting it to false removes that handler.
 */
using System;
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

public static class WindowPosition
{
    public static readonly DependencyProperty UpdateSourceOnInitializeProperty =
        DependencyProperty.RegisterAttached("UpdateSourceOnInitialize", typeof(bool),
            typeof(WindowPosition), new PropertyMetadata(false, UpdateSourceOnInitializePropertyChanged));

    public static bool GetUpdateSourceOnInitialize(Window target)
    {
        return (bool)target.GetValue(UpdateSourceOnInitializeProperty);
    }

    public static void SetUpdateSourceOnInitialize(Window target, bool value)
    {
        target.SetValue(UpdateSourceOnInitializeProperty, value);
    }

    private static void UpdateSourceOnInitializePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Window window)
        {
            return;
        }

        // Any value other than true unsubscribes; removing a handler that was never added has no
        // effect.
        if (e.NewValue is true)
        {
            window.SourceInitialized += UpdatePositionPropertiesSource;
            return;
        }

        window.SourceInitialized -= UpdatePositionPropertiesSource;
    }

    private static void UpdatePositionPropertiesSource(object sender, EventArgs e)
    {
        if (sender is Window window)
        {
            // The self-assignment is the handler's only effect: it writes the current position
            // back through the property setters after the native window exists.
            window.Left = window.Left;
            window.Top = window.Top;
        }
    }
}
