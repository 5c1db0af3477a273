/*
 * Presents one model estimate as a workspace item. Its Name reads and writes the estimate's own
 * name, search defers to the estimate's Match, and Delete removes it from the workspace's
 * estimates.
 */
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters;

public partial class WorkspaceEstimate(ModelEstimate estimate, Workspace workspace) : WorkspaceItem<ModelEstimate>(estimate, estimate.Name)
{
    private Workspace workspace = workspace;

    public override string ItemType => "Estimate";

    public override string Name
    {
        get => Item.Name;
        set
        {
            Item.Name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    [RelayCommand]
    public void Delete()
    {
        workspace.Estimates.Remove(Item);
    }

    public override bool Match(string search)
    {
        return Item.Match(search);
    }

    protected override void UpdateName()
    {
        // Assigning the estimate's own name through the setter leaves it unchanged but raises the
        // Name change notification.
        Name = Item.Name;
    }
}
