/*
 * Attached property that applies a filter predicate to a CollectionViewSource's view and keeps it
 * applied. Setting a predicate filters the current view at once and subscribes to Source changes.
 * A new Source produces a new view, so SourceChanged puts the stored predicate onto it. Clearing
 * the predicate sets the view's Filter to null and drops the subscription.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Helpers;

public static class ViewFilter
{
    public static readonly DependencyProperty PredicateProperty =
        DependencyProperty.RegisterAttached("Predicate", typeof(Predicate<object>),
            typeof(ViewFilter), new PropertyMetadata(null, PredicatePropertyChanged));

    private static readonly DependencyPropertyDescriptor SourcePropertyDescriptor =
        DependencyPropertyDescriptor.FromProperty(
            CollectionViewSource.SourceProperty, typeof(CollectionViewSource));

    public static Predicate<object> GetPredicate(CollectionViewSource target)
    {
        return (Predicate<object>)target.GetValue(PredicateProperty);
    }

    public static void SetPredicate(CollectionViewSource target, Predicate<object> value)
    {
        target.SetValue(PredicateProperty, value);
    }

    private static void PredicatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only CollectionViewSource targets are handled; on any other object the value is stored
        // but has no effect.
        if (d is not CollectionViewSource collectionViewSource)
        {
            return;
        }

        if (e.NewValue != null)
        {
            SourcePropertyDescriptor.AddValueChanged(collectionViewSource, SourceChanged);
        }
        else
        {
            SourcePropertyDescriptor.RemoveValueChanged(collectionViewSource, SourceChanged);
        }

        if (collectionViewSource.View != null)
        {
            collectionViewSource.View.Filter = (Predicate<object>)e.NewValue;
        }
    }

    private static void SourceChanged(object sender, EventArgs e)
    {
        // A null Source has no view to filter.
        if (sender is CollectionViewSource collectionViewSource && collectionViewSource.View != null)
        {
            collectionViewSource.View.Filter = GetPredicate(collectionViewSource);
        }
    }
}
