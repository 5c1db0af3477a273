/*
 * Mirrors the active workspace's validation issues into a bindable Issues property.
 * Workspace-change messages move the collection subscription to the new workspace. Every
 * collection change then sets Issues to either the live collection or a shared one-entry
 * placeholder when it is empty.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WELROREL.User.Desktop.Adapters;

public partial class UserIssuesTool : UserToolBase, IRecipient<PropertyChangedMessage<Workspace>>
{
    /// <summary>
    /// One default issue that stands in for an empty list; all instances share this static
    /// collection.
    /// </summary>
    private static readonly ObservableCollection<WorkspaceValidationIssue> EmptyIssues =
    [
        new WorkspaceValidationIssue()
    ];

    private ObservableCollection<WorkspaceValidationIssue> applicationIssues;

    [ObservableProperty]
    public partial ObservableCollection<WorkspaceValidationIssue> Issues { get; private set; }

    public UserIssuesTool(UserApplication application)
        : base(application, true)
    {
        // Gives the first Receive a collection to unsubscribe from.
        applicationIssues = application.ActiveWorkspace.Issues;
        Issues = EmptyIssues;
        // Old and new values are both the current workspace, so initial setup follows the same
        // path as a later switch.
        Receive(
            new PropertyChangedMessage<Workspace>(
                this,
                nameof(UserApplication.ActiveWorkspace),
                application.ActiveWorkspace,
                application.ActiveWorkspace
            )
        );
    }

    public void Receive(PropertyChangedMessage<Workspace> message)
    {
        // Without this, changes in the previous workspace would keep updating this pane.
        applicationIssues.CollectionChanged -= UpdateIssues;
        applicationIssues = message.NewValue.ValidationIssues;
        applicationIssues.CollectionChanged += UpdateIssues;
        // The event details are ignored, so a Reset simply re-evaluates the new collection at
        // once.
        UpdateIssues(
            null,
            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)
        );
    }

    private void UpdateIssues(object sender, NotifyCollectionChangedEventArgs e)
    {
        // For example, removing the last issue leaves a count of 0, so the placeholder is shown.
        if (applicationIssues.Count == 0)
        {
            Issues = EmptyIssues;
            return;
        }
        Issues = applicationIssues;
    }
}
