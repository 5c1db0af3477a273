/*
 * Wraps an Item with IEditableObject editing, change notification and an IsEditing flag.
 */
using System.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public interface IEditableWrapper<T> : IEditableObject, INotifyPropertyChanged
{
    T Item { get; set; }

    bool IsEditing { get; }
}
