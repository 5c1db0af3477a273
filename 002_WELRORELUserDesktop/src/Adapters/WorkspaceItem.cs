/*
 * Wraps a workspace object for display in a list, adding rename editing, selection and search
 * highlighting of its name. Subclasses supply the name, type label and matching. When the wrapped
 * object reports a Name change, UpdateName and NewName resync. Setting NameMatchTerm splits the
 * name into highlighted and plain spans.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public abstract partial class WorkspaceItem<T> : ObservableObject, ICanRename, ISearchable, IDocumentSourceProvider
    where T : class, IDocumentSource, INotifyPropertyChanged
{
    private string? _nameMatchTerm;

    public abstract string ItemType { get; }
    public abstract string Name { get; set; }

    public T Item { get; }
    public object DocumentSource => Item;

    [ObservableProperty]
    public partial bool IsRenaming { get; private set; }

    [ObservableProperty]
    public partial string? NewName { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<ItemNameSpan> NameSpans { get; private set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public string? NameMatchTerm
    {
        get => _nameMatchTerm;
        set
        {
            _nameMatchTerm = value;
            // With no term, the whole name becomes one unhighlighted span.
            if (string.IsNullOrEmpty(_nameMatchTerm))
                NameSpans = new()
                {
                    new(Name, false),
                };
            else
            {
                // Splitting on a capturing group keeps each match in the result, so pieces
                // alternate plain, match, plain; the flag starts true so the first piece flips to
                // false. For Name "abcab" and term "b" the pieces "a","b","ca","b","" get
                // false,true,false,true,false. Escape makes the term literal.
                var isMatch = true;
                NameSpans =
                    new(
                        Regex.Split(Name, $"({Regex.Escape(_nameMatchTerm)})")
                            .Select(text =>
                            {
                                isMatch = !isMatch;
                                return new ItemNameSpan(text, isMatch);
                            }));
            }
        }
    }

    public WorkspaceItem(T item, string initialName)
    {
        Item = item;

        // Only a Name change on the wrapped object resyncs this wrapper, and NewName is reset so
        // the edit box shows the new name.
        item.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Name))
            {
                UpdateName();
                NewName = Name;
            }
        };

        NewName = initialName;
        NameSpans = new()
        {
            new(initialName, false),
        };
    }

    public void BeginRename() => IsRenaming = true;

    public void Rename()
    {
        Name = NewName!;
        // Reassigning the term reruns its setter so the spans are rebuilt from the new name.
        NameMatchTerm = NameMatchTerm;
        IsRenaming = false;
    }

    public void CancelRename()
    {
        // Discards the edit by restoring the current name.
        NewName = Name;
        IsRenaming = false;
    }

    public abstract bool Match(string search);

    protected abstract void UpdateName();
}
