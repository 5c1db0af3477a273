/*
 * Flattens an ordered list of observable collections into the single Collection, where each
 * source's items form one contiguous block placed after the blocks of the sources before it.
 * Adding, replacing or removing a source inserts or removes its block, and each source in the list
 * is subscribed to CollectionChanged so later edits are mirrored at the matching offset. Offsets
 * are recomputed from current counts on each use rather than stored.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace WELROREL.User.Desktop.Adapters;

public class CompositeObservableCollectionSource<T> : Collection<ObservableCollection<T>>
{
    public ObservableCollection<T> Collection { get; } = [];

    /// <summary>
    /// The source must already be in the list before its offset is looked up, so base.InsertItem
    /// runs first.
    /// </summary>
    protected override void InsertItem(int index, ObservableCollection<T> item)
    {
        base.InsertItem(index, item);
        AddItemsToCollection(item);
    }

    /// <summary>
    /// The block is removed while the source is still in the list, since its offset cannot be found
    /// afterwards.
    /// </summary>
    protected override void RemoveItem(int index)
    {
        RemoveIndexFromCollection(index);
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, ObservableCollection<T> item)
    {
        RemoveIndexFromCollection(index);
        base.SetItem(index, item);
        AddItemsToCollection(item);
    }

    private void AddItemsToCollection(ObservableCollection<T> item)
    {
        var compositeIndex = GetCompositeIndexOf(item);
        foreach (var i in item) Collection.Insert(compositeIndex++, i);
        item.CollectionChanged += OnCollectionChanged;
    }

    private void RemoveIndexFromCollection(int index)
    {
        var item = this[index];
        var compositeIndex = GetCompositeIndexOf(item);
        for (var j = 0; j < item.Count; j++) Collection.RemoveAt(compositeIndex);
        item.CollectionChanged -= OnCollectionChanged;
    }

    /// <summary>
    /// Offset is the sum of the counts of the sources before item; with sources of 2 and 3 items,
    /// the second starts at 2. Returns -1 when item is not in the list.
    /// </summary>
    private int GetCompositeIndexOf(ObservableCollection<T> item)
    {
        var index = 0;
        foreach (var c in this)
        {
            if (c == item) return index;
            index += c.Count;
        }

        return -1;
    }

    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        var collection = (ObservableCollection<T>)sender;
        var compositeIndex = GetCompositeIndexOf(collection);

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // compositeIndex advances per item so several new items land in order after
                // NewStartingIndex.
                foreach (var i in e.NewItems!.Cast<T>()) Collection.Insert(e.NewStartingIndex + compositeIndex++, i);
                break;

            case NotifyCollectionChangedAction.Remove:
                // Removing at the same position repeatedly drops consecutive entries, since later
                // ones shift down.
                for (var j = 0; j < e.OldItems!.Count; j++) Collection.RemoveAt(e.OldStartingIndex + compositeIndex);
                break;

            case NotifyCollectionChangedAction.Replace:
                for (var k = 0; k < e.NewItems!.Count; k++) Collection[compositeIndex + e.NewStartingIndex + k] = (T)e.NewItems[k]!;
                break;

            case NotifyCollectionChangedAction.Move:
            case NotifyCollectionChangedAction.Reset:
                // The sender's Count already shows its new contents, so its old block size is the
                // total minus the other sources' counts; a Collection of 5 with other sources
                // holding 2 gives 3 stale entries.
                var staleCount = Collection.Count - this.Sum(c => c.Count) + collection.Count;
                for (var j = 0; j < staleCount; j++) Collection.RemoveAt(compositeIndex);
                // Unsubscribing first keeps AddItemsToCollection from attaching the handler a
                // second time.
                collection.CollectionChanged -= OnCollectionChanged;
                AddItemsToCollection(collection);
                break;

            default:
                break;
        }
    }
}
