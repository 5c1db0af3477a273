/*
 * Mirrors a source ObservableCollection into a projected collection. The transform runs on each
 * item at construction, and later change notifications from the source are replayed on the copy.
 * Add, Remove and Replace are applied at the same indices. Move and Reset rebuild the whole copy
 * from the source. The copy stays aligned only while no other code changes it.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using WELROREL.User.Desktop.Extensions;

namespace WELROREL.User.Desktop;

public class ObservableCollectionTransformer<TFrom, TTo>
{
    private readonly Func<TFrom, TTo> transform;

    public ObservableCollectionTransformer(ObservableCollection<TFrom> collection, Func<TFrom, TTo> transform)
    {
        this.transform = transform;

        var copy = new ObservableCollection<TTo>();
        foreach (var item in collection.Select(transform))
            copy.Add(item);
        Collection = copy;

        collection.CollectionChanged += OnCollectionChanged;
    }

    public ObservableCollection<TTo> Collection { get; }

    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        var source = (ObservableCollection<TFrom>)sender;

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // Example: two items added at source index 3 are inserted at copy indices 3 and 4.
                var index = e.NewStartingIndex;
                foreach (TFrom newItem in e.NewItems)
                    Collection.Insert(index++, transform(newItem));
                break;
            case NotifyCollectionChangedAction.Remove:
                // The same index is removed each time because every removal shifts later items
                // down. For example, removing two items starting at 1 takes out copy indices 1 and
                // 2.
                for (var i = 0; i < e.OldItems.Count; i++)
                    Collection.RemoveAt(e.OldStartingIndex);
                break;
            case NotifyCollectionChangedAction.Replace:
                for (var i = 0; i < e.NewItems.Count; i++)
                    Collection[e.NewStartingIndex + i] = transform((TFrom)e.NewItems[i]);
                break;
            case NotifyCollectionChangedAction.Move:
            // Move is not replayed item by item; the whole copy is rebuilt, which runs transform
            // again for every source item.
            case NotifyCollectionChangedAction.Reset:
                Collection.Clear();
                Collection.AddRange(source.Select(transform));
                break;
        }
    }
}
