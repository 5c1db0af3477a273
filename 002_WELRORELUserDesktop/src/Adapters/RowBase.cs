/*
 * Wraps one item of type T as an editable row, re-raising the item's property-change and
 * validation-error notifications as the row's own. An edit runs BeginEdit, then EndEdit or
 * CancelEdit: EndEdit writes the row's state into the item through UpdateItem, and CancelEdit
 * reloads the row through ResetFromItem. Each raises its event only when an edit was active. While
 * editing, item property changes are not copied into the row, UpdateItemProperty does nothing, and
 * DocumentSource is null.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public abstract partial class RowBase<T> : ObservableObject, IEditableWrapper<T>, IUndoEdits, IEditableObject, INotifyPropertyChanged, IDocumentSourceProvider, INotifyDataErrorInfo where T : class, INotifyPropertyChanged, INotifyDataErrorInfo
{
    private T item;

    public abstract object CurrentState { get; set; }

    public event EventHandler StartedEditing;

    public event EventHandler EndedEditing;

    public event EventHandler CancelledEditing;

    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    public bool HasItem => this.item is not null;

    [ObservableProperty]
    public partial bool IsEditing { get; private set; }

    public T Item
    {
        get
        {
            if (this.item is null)
            {
                // Reading Item with no item set creates one and subscribes to it, but HasItem and
                // HasErrors read the field, so they stay false until Item is first read.
                this.item = CreateItem();
                this.item.PropertyChanged += ItemPropertyChanged;
                this.item.ErrorsChanged += OnErrorsChanged;
            }
            return this.item;
        }
        set
        {
            if (this.item is not null)
            {
                this.item.PropertyChanged -= ItemPropertyChanged;
            }
            if (this.item is not null)
            {
                this.item.ErrorsChanged -= OnErrorsChanged;
            }
            this.item = value;
            if (this.item is not null)
            {
                this.item.PropertyChanged += ItemPropertyChanged;
            }
            if (this.item is not null)
            {
                this.item.ErrorsChanged += OnErrorsChanged;
            }
            // Assigning an item cancels any active edit and reloads the row from the new item;
            // assigning null only resets IsEditing.
            CancelEdit();
        }
    }

    public object DocumentSource => IsEditing ? null : Item;

    public bool HasErrors => this.item is not null && this.item.HasErrors;

    public void BeginEdit()
    {
        // Repeated BeginEdit calls raise StartedEditing only once.
        if (!IsEditing)
        {
            OnStartedEditing();
        }

        IsEditing = true;
    }

    public void CancelEdit()
    {
        if (this.item is not null)
        {
            ResetFromItem(this.item);
        }

        // Captured before clearing so CancelledEditing fires only when an edit was active,
        // although the reset above runs either way.
        var wasEditing = IsEditing;

        IsEditing = false;

        if (wasEditing)
        {
            OnCancelledEditing();
        }
    }

    public void EndEdit()
    {
        if (this.item is not null)
        {
            // UpdateItem runs while IsEditing is still true, so property changes it causes on the
            // item are not copied back into the row.
            UpdateItem(this.item);
        }

        var wasEditing = IsEditing;

        IsEditing = false;

        if (wasEditing)
        {
            OnEndedEditing();
        }
    }

    public IEnumerable GetErrors(string propertyName)
    {
        return this.item?.GetErrors(propertyName) ?? Enumerable.Empty<object>();
    }

    public override bool Equals(object obj)
    {
        // A row also equals its own wrapped item, while GetHashCode keeps the base implementation,
        // so the two need not hash alike.
        return (this.item is not null && obj == this.item) || base.Equals(obj);
    }

    public override int GetHashCode() => base.GetHashCode();

    protected virtual void OnStartedEditing()
    {
        StartedEditing?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnEndedEditing()
    {
        EndedEditing?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnCancelledEditing()
    {
        CancelledEditing?.Invoke(this, EventArgs.Empty);
    }

    protected abstract T CreateItem();

    protected abstract void ResetFromItem(T item);

    protected abstract void UpdateItem(T item);

    protected abstract void UpdatePropertyFromItem(string propertyName, T item);

    protected void UpdateItemProperty(Action<T> updateAction)
    {
        if (!IsEditing && this.item is not null)
        {
            updateAction(this.item);
        }
    }

    private void OnErrorsChanged(object sender, DataErrorsChangedEventArgs e)
    {
        // Errors are re-raised with the row, not the item, as sender.
        ErrorsChanged?.Invoke(this, e);
    }

    private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (!IsEditing)
        {
            UpdatePropertyFromItem(e.PropertyName, this.item);
        }
    }
}
