/*
 * Helpers for observable collections: adding items one by one, comparing a filtered subset with a
 * new item list, projecting a collection, and sending CollectionChanged events to per-item
 * callbacks. AddRange calls Add once per element, so observers get one notification per item
 * rather than a single batch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace WELROREL.User.Desktop.Extensions;

public static class CollectionExtensions
{
    public static void AddRange<T>(this ObservableCollection<T> self, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            self.Add(item);
        }
    }

    /// <summary>
    /// Compares the items in self that match subsetPredicate with updatedItems, using default
    /// equality. Items only in the subset go to oldAction, items only in updatedItems go to
    /// newAction, and items in both are skipped. The list itself is not changed here. For subset
    /// {a, b} and updated {b, c}, oldAction gets a and newAction gets c.
    /// </summary>
    public static void UpdateSubset<T>(this IList<T> self,
        Func<T, bool> subsetPredicate,
        IEnumerable<T> updatedItems,
        Action<T> oldAction,
        Action<T> newAction)
    {
        var itemsToRemove = self.Where(subsetPredicate).ToList();

        var itemsToAdd = new List<T>();
        foreach (var item in updatedItems)
        {
            // Each match uses up one subset entry, so a value listed twice in updatedItems but
            // present once in the subset is reported once as new.
            if (itemsToRemove.Remove(item) == false)
            {
                itemsToAdd.Add(item);
            }
        }

        foreach (var item in itemsToRemove)
        {
            oldAction(item);
        }

        foreach (var item in itemsToAdd)
        {
            newAction(item);
        }
    }

    public static ObservableCollection<TTo> Transform<TFrom, TTo>(this ObservableCollection<TFrom> self,
        Func<TFrom, TTo> transform)
        => new ObservableCollectionTransformer<TFrom, TTo>(self, transform).Collection;

    public static void HandleCollectionChanges<T>(this ObservableCollection<T> self,
        Action<T> onNewItems,
        Action<T> onOldItems,
        Action onReset = null)
    {
        self.CollectionChanged += (_, e) =>
        {
            // Replace reaches both callbacks, Move reaches neither, and Reset reaches only
            // onReset, with no per-item calls.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (T newItem in e.NewItems)
                {
                    onNewItems(newItem);
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (T oldItem in e.OldItems)
                {
                    onOldItems(oldItem);
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Reset && onReset is not null)
            {
                onReset();
            }
        };
    }
}
