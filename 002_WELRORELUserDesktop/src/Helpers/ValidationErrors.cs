/*
 * Removes stale WPF validation errors by calling the framework's non-public
 * Validation.RemoveValidationError through reflection. The static constructor runs when the type
 * is first used. It registers a class handler so that each validation error event on a DataGridRow
 * drops errors whose binding expression has no target. The UseWorkaroundOn attached property is a
 * second path: changing it while it holds an object clears every error on the owner of the nearest
 * binding group.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Helpers;

public static class ValidationErrors
{
    public static readonly DependencyProperty UseWorkaroundOnProperty =
        DependencyProperty.RegisterAttached("UseWorkaroundOn", typeof(DependencyObject), typeof(ValidationErrors), new PropertyMetadata(null, UseWorkaroundOnPropertyChanged));

    private static readonly MethodInfo ValidationRemoveValidationError;

    static ValidationErrors()
    {
        ValidationRemoveValidationError = typeof(Validation).GetMethod("RemoveValidationError", BindingFlags.Static | BindingFlags.NonPublic);
        EventManager.RegisterClassHandler(typeof(DataGridRow), Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(ClearPhantomErrors));
    }

    public static DependencyObject GetUseWorkaroundOn(DependencyObject target)
    {
        return target.GetValue(UseWorkaroundOnProperty) as DependencyObject;
    }

    public static void SetUseWorkaroundOn(DependencyObject target, DependencyObject value)
    {
        target.SetValue(UseWorkaroundOnProperty, value);
    }

    private static void UseWorkaroundOnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Acts only if an object was set before, so the first assignment from null does nothing.
        if (e.OldValue is not DependencyObject)
        {
            return;
        }

        var bindingGroup = FindBindingGroup(d);
        if (bindingGroup == null)
        {
            return;
        }

        // ToArray takes a snapshot, so errors can be removed while the loop runs.
        foreach (var error in Validation.GetErrors(bindingGroup.Owner).ToArray())
        {
            _ = ValidationRemoveValidationError.Invoke(null, [error, bindingGroup.Owner, bindingGroup.NotifyOnValidationError]);
        }
    }

    private static void ClearPhantomErrors(object sender, ValidationErrorEventArgs e)
    {
        if (sender is not DependencyObject owner)
        {
            return;
        }

        foreach (var error in Validation.GetErrors(owner).ToArray())
        {
            if (error.BindingInError is BindingExpressionBase bindingExpression && bindingExpression.Target == null)
            {
                _ = ValidationRemoveValidationError.Invoke(null, [error, owner, false]);
            }
        }
    }

    private static BindingGroup FindBindingGroup(DependencyObject target)
    {
        // Stops at the first framework element found and returns its BindingGroup, even when that
        // is null, instead of climbing further.
        while (target != null)
        {
            if (target is FrameworkElement fe)
            {
                return fe.BindingGroup;
            }
            if (target is FrameworkContentElement fce)
            {
                return fce.BindingGroup;
            }
            target = LogicalTreeHelper.GetParent(target);
        }

        return null;
    }
}
