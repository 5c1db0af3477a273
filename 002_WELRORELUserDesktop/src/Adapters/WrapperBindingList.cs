/*
 * Presents an ObservableCollection of items to a binding consumer as a list of editable wrappers,
 * kept in a parallel wrappers list in the same order. Changes made through the IList methods go to
 * the inner collection, and its CollectionChanged handler updates the wrappers and raises
 * ListChanged. A row from AddNew is the exception: it lives only in the wrappers, at the end,
 * until EndNew inserts its item or CancelNew drops it. Any other change to the collection discards
 * that row first. Sorting, searching and indexes are not supported.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public class WrapperBindingList<TItem, TWrapper> : ObservableObject, IEnumerable<TWrapper>, IBindingList, IList, ICancelAddNew where TWrapper : class, IEditableWrapper<TItem>
{
    public event ListChangedEventHandler ListChanged;

    private readonly List<TWrapper> wrappers;
    private readonly ObservableCollection<TItem> innerList;
    private readonly Func<TWrapper> newWrapper;
    private readonly object syncRoot = new();
    /// <summary>
    /// Index in wrappers of the row made by AddNew whose item is not yet in innerList, or -1 if
    /// there is none; while it is set, wrappers holds one more entry than innerList.
    /// </summary>
    private int addedIndex = -1;
    /// <summary>
    /// True only while EndNew inserts the pending row's item into innerList.
    /// </summary>
    private bool isEndingNew;

    public WrapperBindingList(ObservableCollection<TItem> list, Func<TWrapper> wrapperFactory)
    {
        newWrapper = wrapperFactory;
        // Subscribing here means every later change to the collection, made by this class or
        // elsewhere, is mirrored into wrappers.
        list.CollectionChanged += InnerListCollectionChanged;
        innerList = list;
        wrappers = [.. list.Select(Wrap)];
    }

    /// <summary>
    /// A wrapper that is mid-edit, including the pending new row, makes the whole list report
    /// editing; CreateWrapper forwards each wrapper's change of this value.
    /// </summary>
    public bool IsEditing => wrappers.Any(w => w.IsEditing);
    public bool AllowEdit => true;
    public bool AllowNew => true;
    public bool AllowRemove => true;
    public bool IsSorted => false;
    public bool SupportsChangeNotification => true;
    public bool SupportsSearching => false;
    public bool SupportsSorting => false;
    public bool IsFixedSize => false;
    public bool IsReadOnly => false;

    public bool IsSynchronized => false;
    public object SyncRoot => syncRoot;
    public int Count => wrappers.Count;
    public ListSortDirection SortDirection => throw new NotSupportedException();
    public PropertyDescriptor SortProperty => throw new NotSupportedException();

    public object this[int index] { get => wrappers[index]; set { TWrapper wrapper = (TWrapper)value; wrappers[index] = wrapper; innerList[index] = wrapper.Item; } }

    public void CancelEditsAndNew()
    {
        // Dropping the pending row first removes it from wrappers, so the loop cancels edits only
        // on rows backed by innerList.
        CancelNew(addedIndex);
        foreach (TWrapper wrapper in wrappers)
        {
            wrapper.CancelEdit();
        }
    }

    public int Add(object value)
    {
        // Adding the pending wrapper itself commits it where it stands; e.g. with three items and
        // a pending row at 3, Add returns 3 and innerList gains its fourth item.
        if (addedIndex != -1 && value == wrappers[addedIndex])
        {
            int index = addedIndex;
            EndNew(index);
            return index;
        }
        else
        {
            EndNew(addedIndex);
            // Read after EndNew, so it counts a just-committed row; in that example another
            // wrapper would land at 4. The handler wraps the appended item, so value itself is not
            // stored.
            int newIndex = wrappers.Count;
            innerList.Add(((TWrapper)value).Item);
            return newIndex;
        }
    }

    public object AddNew()
    {
        // Committing any earlier pending row keeps at most one row pending at a time.
        EndNew(addedIndex);
        TWrapper wrapper = CreateWrapper();
        addedIndex = wrappers.Count;
        // The wrapper joins only wrappers, not innerList, and opens an edit so the consumer can
        // fill it before EndNew or CancelNew.
        wrappers.Add(wrapper);
        wrapper.BeginEdit();
        OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, addedIndex));
        return wrapper;
    }

    public void CancelNew(int itemIndex)
    {
        // Any index other than the pending one, including -1, is ignored, which lets callers pass
        // addedIndex unchecked.
        if (addedIndex >= 0 && addedIndex == itemIndex)
        {
            wrappers[itemIndex].CancelEdit();
            wrappers.RemoveAt(itemIndex);
            OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, addedIndex));
            addedIndex = -1;
        }
    }

    public void Clear()
    {
        CancelNew(addedIndex);
        // Clearing raises Reset, whose handler rebuilds wrappers from the now empty collection.
        innerList.Clear();

    }

    public bool Contains(object value)
    {
        return ((IList)wrappers).Contains(value);
    }

    public void CopyTo(Array array, int index)
    {
        ((ICollection)wrappers).CopyTo(array, index);
    }

    public void EndNew(int itemIndex)
    {
        if (addedIndex >= 0 && addedIndex == itemIndex)
        {
            wrappers[itemIndex].EndEdit();
            // The Add handler recognises this commit by isEndingNew and must not wrap the item a
            // second time.
            isEndingNew = true;
            // The pending row is always last in wrappers, so itemIndex equals innerList.Count and
            // this insert is an append.
            innerList.Insert(itemIndex, wrappers[itemIndex].Item);
            isEndingNew = false;
            addedIndex = -1;
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return wrappers.GetEnumerator();
    }

    public IEnumerator<TWrapper> GetEnumerator()
    {
        return ((IEnumerable<TWrapper>)wrappers).GetEnumerator();
    }

    public int IndexOf(object value)
    {
        return ((IList)wrappers).IndexOf(value);
    }

    public void Insert(int index, object value)
    {
        // Is the addedIndex goes before the index, the insert puts the item before the added one.
        // We need to end the new item in that case
        // If addedIndex is after the inserted item or -1, the inserted item gets inserted before the new item.
        EndNew(addedIndex);
        // The handler's Add case wraps the item and raises ItemAdded.
        innerList.Insert(index, ((TWrapper)value).Item);
    }

    public void Remove(object value)
    {
        // An unknown value gives -1, and nothing happens.
        int index = IndexOf(value);
        if (index != -1)
        {
            RemoveAt(index);
        }
    }

    public void RemoveAt(int index)
    {
        // Mostly important for tests, since the UI will rely on DataGridComboBoxColumn and co.
        if (index == addedIndex)
        {
            // The pending row has no item in innerList, so dropping its wrapper is all that is
            // needed.
            CancelNew(addedIndex);
            return;
        }
        EndNew(index);
        // The handler's Remove case then drops the matching wrapper and raises ItemDeleted.
        innerList.RemoveAt(index);
    }

    void IBindingList.AddIndex(PropertyDescriptor property)
    {
        throw new NotSupportedException();
    }

    void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
    {
        throw new NotSupportedException();
    }

    int IBindingList.Find(PropertyDescriptor property, object key)
    {
        throw new NotSupportedException();
    }

    void IBindingList.RemoveIndex(PropertyDescriptor property)
    {
        throw new NotSupportedException();
    }

    void IBindingList.RemoveSort()
    {
        throw new NotSupportedException();
    }

    protected virtual void OnListChanged(ListChangedEventArgs e)
    {
        ListChanged?.Invoke(this, e);
    }

    private TWrapper CreateWrapper()
    {
        TWrapper w = newWrapper();
        // Relays each wrapper's IsEditing change as a change of this list's IsEditing, so bindings
        // to it refresh.
        w.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(w.IsEditing)) OnPropertyChanged(nameof(IsEditing)); };
        return w;
    }
    private TWrapper Wrap(TItem item)
    {
        TWrapper w = CreateWrapper();
        w.Item = item;

        return w;
    }

    /// <summary>
    /// Mirrors each collection change into wrappers at the same indexes and raises the matching
    /// ListChanged; every case except the EndNew commit first drops the pending row so both lists
    /// line up.
    /// </summary>
    private void InnerListCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                {

                    // This is EndNew committing the pending row, whose wrapper is already in
                    // place, so only the notification is raised. An append made elsewhere while
                    // the row is pending lands at the same index, and is wrapped below.
                    if (isEndingNew)
                    {
                        OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, e.NewStartingIndex));
                    }
                    else
                    {
                        // Dropping the pending row keeps wrappers aligned with innerList, so
                        // NewStartingIndex points at the same slot in both.
                        CancelNew(addedIndex);
                        foreach ((int i, TItem newItem) in e.NewItems.Cast<TItem>().Index())
                        {
                            // Items of one notification go to consecutive slots; e.g. two items
                            // added at 5 become wrappers 5 and 6, each with its own ItemAdded.
                            wrappers.Insert(i + e.NewStartingIndex, Wrap(newItem));
                            OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, i + e.NewStartingIndex));
                        }
                    }
                    break;
                }
            case NotifyCollectionChangedAction.Remove:
                {
                    CancelNew(addedIndex);
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        wrappers[i + e.OldStartingIndex].CancelEdit();
                        // Removing at the start index on each pass works because later wrappers
                        // shift down; e.g. two items removed from 1 take out old entries 1 and 2,
                        // and both ItemDeleted events report index 1.
                        wrappers.RemoveAt(e.OldStartingIndex);

                        OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, e.OldStartingIndex));
                    }
                    break;
                }
            case NotifyCollectionChangedAction.Move:
                {
                    CancelNew(addedIndex);
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        // E.g. moving one item from 0 to 2 lifts wrapper 0 and reinserts it at 2,
                        // reporting ItemMoved with new index 2 and old index 0.
                        TWrapper w = wrappers[e.OldStartingIndex];
                        wrappers.RemoveAt(e.OldStartingIndex);
                        wrappers.Insert(i + e.NewStartingIndex, w);
                        OnListChanged(new ListChangedEventArgs(ListChangedType.ItemMoved, i + e.NewStartingIndex, e.OldStartingIndex));
                    }
                    break;
                }

            case NotifyCollectionChangedAction.Replace:
                {
                    CancelNew(addedIndex);
                    foreach ((int i, TItem item) in e.NewItems.Cast<TItem>().Index())
                    {
                        wrappers[e.NewStartingIndex].CancelEdit();
                        wrappers.RemoveAt(e.OldStartingIndex);
                        // The slot gets a fresh wrapper of the new item, and the old wrapper's
                        // edit is cancelled rather than carried over.
                        wrappers.Insert(i + e.NewStartingIndex, Wrap(item));

                        OnListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, i + e.NewStartingIndex, e.OldStartingIndex));
                    }

                    break;
                }
            case NotifyCollectionChangedAction.Reset:
                {
                    CancelNew(addedIndex);
                    foreach (TWrapper wrapper in wrappers)
                    {
                        wrapper.CancelEdit();
                    }
                    wrappers.Clear();
                    // Reset carries no item list, so wrappers are rebuilt from the whole
                    // collection and consumers get a single Reset with index -1.
                    wrappers.AddRange(innerList.Select(Wrap));
                    OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
                    break;
                }
        }
    }
}
