/*
 * Walks up the WPF element trees one step at a time to find ancestors. Each step takes the visual
 * parent first, then the logical parent, then the templated parent. These steps also let a walk
 * cross template boundaries.
 */
using System.Windows;
using System.Windows.Media;

namespace WELROREL.User.Desktop.Helpers;

public static class TreeHelper
{
    /// <summary>
    /// The search starts at the target's parent, so the target itself never matches. It returns
    /// null once no more parents are found.
    /// </summary>
    public static T? FindParentOrDefault<T>(this DependencyObject target) where T : DependencyObject
    {
        var parent = GetVisualOrLogicalParent(target);
        while (parent is not null and not T)
        {
            parent = GetVisualOrLogicalParent(parent);
        }

        return (T?)parent;
    }

    /// <summary>
    /// The visual parent is tried only for Visual targets. The templated parent is the last resort,
    /// used when an element has neither of the other parents.
    /// </summary>
    public static DependencyObject? GetVisualOrLogicalParent(DependencyObject target)
    {
        if (target is Visual && VisualTreeHelper.GetParent(target) is { } visualParent)
            return visualParent;

        if (LogicalTreeHelper.GetParent(target) is { } logicalParent)
            return logicalParent;

        if (target is FrameworkElement { TemplatedParent: { } templatedParent })
            return templatedParent;

        if (target is FrameworkContentElement { TemplatedParent: { } contentTemplatedParent })
            return contentTemplatedParent;

        return null;
    }

    /// <summary>
    /// The walk starts at the target itself, so an element counts as a descendant of itself.
    /// </summary>
    public static bool IsDescendantOf(DependencyObject target, DependencyObject parent)
    {
        while (target is not null)
        {
            if (target == parent)
                return true;

            target = GetVisualOrLogicalParent(target);
        }

        return false;
    }
}
