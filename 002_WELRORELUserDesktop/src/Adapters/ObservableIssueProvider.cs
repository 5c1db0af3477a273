/*
 * Base for editable view models that tracks validation issues and unsaved changes. Issues are
 * stored per property for INotifyDataErrorInfo and also in a flat local collection, which starts
 * the composite source behind Issues; other collections can be added to or removed from that
 * source. NeedsSaving combines four signals: a comparison of CurrentState with the state captured
 * at construction or at the last OnSaved, a sticky hasChanged flag, the NeedsSaving of child
 * providers, and per-collection lists of items added or removed since the last save. OnSaved
 * resets the baseline, clears those lists and recurses into the children.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using WELROREL.User.Desktop.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace WELROREL.User.Desktop.Adapters;

public abstract partial class ObservableIssueProvider : ObservableRecipient, INotifyDataErrorInfo
{
    private readonly CompositeObservableCollectionSource<WorkspaceValidationIssue> issuesSource = new();
    private readonly ObservableCollection<WorkspaceValidationIssue> issues = [];
    /// <summary>
    /// Each local issue is held both here, under its property, and in issues; AddIssue, RemoveIssue
    /// and ClearIssues keep the two in step.
    /// </summary>
    private readonly Dictionary<string, List<WorkspaceValidationIssue>> propertyIssues = [];

    private readonly List<ObservableIssueProvider> children = [];
    /// <summary>
    /// Keyed by the registered collection. An item added and then removed before a save cancels
    /// out, so these lists hold only the net changes.
    /// </summary>
    private readonly Dictionary<object, List<object?>> addedCollectionItems = [];
    private readonly Dictionary<object, List<object?>> removedCollectionItems = [];

    /// <summary>
    /// Stays null unless a subclass supplies it. Since the base CurrentState is also null, a
    /// subclass that overrides neither is never marked dirty by OnStateChanged.
    /// </summary>
    private object? originalState;
    private bool hasChanged = false;

    public ObservableIssueProvider(IMessenger messenger, object? originalState = null) : base(messenger)
    {
        this.originalState = originalState;
        issuesSource.Add(issues);
    }

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    [ObservableProperty]
    public partial bool NeedsSaving { get; private set; }
    /// <summary>
    /// Reads Issues, which can include issues from added sources, while GetErrors reads only the
    /// local per-property issues.
    /// </summary>
    public bool HasErrors => Issues.Any(i => i.Severity == ValidationIssueSeverity.Error);
    public ObservableCollection<WorkspaceValidationIssue> Issues => issuesSource.Collection;
    public new IMessenger Messenger => base.Messenger;


    protected virtual object? CurrentState => null;

    /// <summary>
    /// A null name returns every local issue, and an unknown name returns an empty sequence.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName)
    {
        if (propertyName == null)
        {
            return propertyIssues.Values.SelectMany(l => l);
        }
        else
        {
            return propertyIssues.ContainsKey(propertyName) ? propertyIssues[propertyName] : Enumerable.Empty<WorkspaceValidationIssue>();
        }
    }

    protected void AddIssue(string propertyName, WorkspaceValidationIssue issue)
    {
        if (!propertyIssues.ContainsKey(propertyName))
        {
            propertyIssues.Add(propertyName, [issue]);
        }
        else
        {
            propertyIssues[propertyName].Add(issue);
        }

        issues.Add(issue);
        OnErrorsChanged(propertyName);
    }

    protected void RemoveIssue(string propertyName, WorkspaceValidationIssue issue)
    {
        issues.Remove(issue);

        // ErrorsChanged is raised only when the property already has an entry.
        if (propertyIssues.ContainsKey(propertyName))
        {
            propertyIssues[propertyName].Remove(issue);
            OnErrorsChanged(propertyName);
        }
    }

    protected void ClearIssues(string? propertyName)
    {
        if (propertyName == null)
        {
            propertyIssues.Clear();
            issues.Clear();
        }
        else
        {
            if (propertyIssues.ContainsKey(propertyName))
            {
                var propIssues = propertyIssues[propertyName];
                propertyIssues.Remove(propertyName);
                foreach (var issue in propIssues)
                {
                    issues.Remove(issue);
                }
            }
        }
        // ErrorsChanged is raised even when there was nothing to clear.
        OnErrorsChanged(propertyName);
    }

    protected virtual void OnErrorsChanged(string? name)
    {
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(name));
    }

    protected void AddIssuesSource(ObservableCollection<WorkspaceValidationIssue> issueSource)
    {
        issuesSource.Add(issueSource);
    }

    protected void RemoveIssuesSource(ObservableCollection<WorkspaceValidationIssue> issueSource)
    {
        issuesSource.Remove(issueSource);
    }

    /// <summary>
    /// Children are saved before the final recompute. Each child's NeedsSaving change also triggers
    /// a recompute here, and since hasChanged is already false these interim results are
    /// consistent.
    /// </summary>
    protected void OnSaved()
    {
        originalState = CurrentState;
        hasChanged = false;
        foreach (var kvp in addedCollectionItems)
        {
            kvp.Value.Clear();
        }
        foreach (var kvp in removedCollectionItems)
        {
            kvp.Value.Clear();
        }
        foreach (var c in children)
        {
            c.OnSaved();
        }
        UpdateNeedsSaving();
    }

    /// <summary>
    /// The flag stays set until OnSaved, because it covers changes not captured by item lists or
    /// the state comparison.
    /// </summary>
    protected void HasChanged()
    {
        hasChanged = true;
        NeedsSaving = true;
    }

    /// <summary>
    /// Editing a field and then editing it back (for example "A" to "B" to "A") makes the state
    /// equal the baseline again. NeedsSaving is then recomputed from the other signals instead of
    /// being left true.
    /// </summary>
    protected void OnStateChanged()
    {
        if (!Equals(originalState, CurrentState))
        {
            NeedsSaving = true;
        } else
        {
            UpdateNeedsSaving();
        }
    }

    protected void AddChild(ObservableIssueProvider child)
    {
        children.Add(child);
        // The subscription makes a change in the child's NeedsSaving recompute this provider's
        // NeedsSaving.
        child.PropertyChanged += ChildPropertyChanged;
        UpdateNeedsSaving();
    }

    /// <summary>
    /// Call once per collection, because Dictionary.Add throws on a second registration. Items
    /// present now are treated as the saved baseline. Items are children while in the collection,
    /// whether present now or added later.
    /// </summary>
    protected void RegisterChildCollection<T>(ObservableCollection<T> collection)
    {
        collection.HandleCollectionChanges(item =>
        {
            if (item is ObservableIssueProvider child)
            {
                AddChild(child);
            }
            // Re-adding an item that was removed since the last save cancels the removal, so
            // removing X and adding X back leaves both lists empty.
            if (!removedCollectionItems[collection].Remove(item))
            {
                addedCollectionItems[collection].Add(item);
            }
            UpdateNeedsSaving();
        }, item =>
        {
            if (item is ObservableIssueProvider child)
            {
                RemoveChild(child);
            }
            if (!addedCollectionItems[collection].Remove(item))
            {
                removedCollectionItems[collection].Add(item);
            }
            UpdateNeedsSaving();
        }, () =>
        {
            // This callback receives no item, so no item list is updated and the provider is
            // marked changed outright.
            HasChanged();
            UpdateNeedsSaving();
        }
        );

        // Items already present are attached as children only when T itself derives from
        // ObservableIssueProvider, which is what makes the Cast valid.
        if (typeof(ObservableIssueProvider).IsAssignableFrom(typeof(T)))
        {
            var childProviders = collection.Cast<ObservableIssueProvider>();
            foreach(var child in childProviders)
            {
                AddChild(child);
            }
        }
        
        addedCollectionItems.Add(collection, []);
        removedCollectionItems.Add(collection, []);
    }

    protected void RemoveChild(ObservableIssueProvider child)
    {
        children.Remove(child);
        child.PropertyChanged -= ChildPropertyChanged;
        UpdateNeedsSaving();
    }

    private void UpdateNeedsSaving()
    {
        // The saved-state comparison is not part of this recompute.
        NeedsSaving = hasChanged || children.Any(c => c.NeedsSaving) || addedCollectionItems.Any(p => p.Value.Any()) || removedCollectionItems.Any(p => p.Value.Any());
    }

    private void ChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NeedsSaving))
        {
            UpdateNeedsSaving();
        }
    }
}
