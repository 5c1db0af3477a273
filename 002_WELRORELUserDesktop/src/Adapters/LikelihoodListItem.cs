/*
 * Wraps a ModelLikelihood for a list with inline rename. NewName is the edit buffer, Name the
 * committed name, and IsRenaming the edit mode. Only Rename commits the buffer, to both Name and
 * the model; CancelRename discards it.
 */
using WELROREL.User.Desktop.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class LikelihoodListItem : ObservableObject, ICanRename
{
    public ModelLikelihood Likelihood { get; }

    [ObservableProperty]
    public partial bool IsRenaming { get; private set; }

    [ObservableProperty]
    public partial string NewName { get; set; }

    [ObservableProperty]
    public partial string Name { get; private set; }

    public LikelihoodListItem(ModelLikelihood likelihood)
    {
        Likelihood = likelihood;
        NewName = Name = Likelihood.Name;
    }

    public void BeginRename()
    {
        IsRenaming = true;
        NewName = Name;
    }

    public void CancelRename()
    {
        IsRenaming = false;
        NewName = Name;
    }

    public void Rename()
    {
        IsRenaming = false;
        // The name is not checked here; AcceptRename validates it before calling.
        Likelihood.Name = Name = NewName;
    }
}
