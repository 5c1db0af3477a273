/*
 * Backs a dialog that lists a workspace's likelihoods for opening, creating, renaming and
 * deleting. The constructor wraps each model likelihood in a LikelihoodListItem and selects the
 * first. New and Delete change model.Likelihoods and the view collection together so the two stay
 * in step. Commands that need a selection are disabled when none exists. OpenLikelihood only
 * raises ShouldOpen.
 */
using System.Collections.ObjectModel;
using WELROREL.User.Desktop.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters;

public partial class LikelihoodsOperation : OperationBase<LikelihoodsOperation>
{
    private readonly WorkspaceModel model;

    [ObservableProperty]
    public partial ObservableCollection<LikelihoodListItem> Likelihoods { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    public partial LikelihoodListItem? SelectedLikelihood { get; set; }

    public bool ShouldOpen { get; private set; }

    public LikelihoodsOperation(
        WorkspaceModel model,
        Func<LikelihoodsOperation, Task> validate,
        Action<LikelihoodsOperation> accept,
        Action<LikelihoodsOperation> reject) : base(validate, accept, reject)
    {
        this.model = model;
        Likelihoods = new ObservableCollection<LikelihoodListItem>(
            from l in model.Likelihoods
            select new LikelihoodListItem(l)
        );
        // An empty model leaves the selection null, which disables the selection commands.
        SelectedLikelihood = Likelihoods.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedLikelihood))]
    public void OpenLikelihood()
        => ShouldOpen = true;

    [RelayCommand(CanExecute = nameof(HasSelectedLikelihood))]
    public void BeginRename()
        => SelectedLikelihood!.BeginRename();

    [RelayCommand(CanExecute = nameof(HasSelectedLikelihood))]
    public void AcceptRename()
    {
        // An unchanged name just ends editing, without validation.
        if (SelectedLikelihood!.NewName == SelectedLikelihood.Name)
        {
            SelectedLikelihood.CancelRename();
            return;
        }
        try
        {
            // If the check throws, Rename is skipped, so the item stays in rename mode. Its buffer
            // is reset to the current name and the exception is rethrown.
            model.EnsureNewLikelihoodNameValid(SelectedLikelihood.Name, SelectedLikelihood.NewName);
            SelectedLikelihood.Rename();
        }
        catch
        {
            SelectedLikelihood.NewName = SelectedLikelihood.Name;
            throw;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedLikelihood))]
    public void RejectRename()
        => SelectedLikelihood!.CancelRename();

    [RelayCommand]
    public void New()
    {
        var modelLikelihood = new ModelLikelihood(model, model.GenerateNewLikelihoodName());
        var vm = new LikelihoodListItem(modelLikelihood);

        model.Likelihoods.Add(modelLikelihood);
        Likelihoods.Add(vm);
        SelectedLikelihood = vm;
        // The new item gets a generated name and starts in rename mode, so the user can type a
        // name at once.
        vm.BeginRename();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedLikelihood))]
    public void Delete()
    {
        var toRemove = SelectedLikelihood!;
        model.Likelihoods.Remove(toRemove.Likelihood);
        Likelihoods.Remove(toRemove);
        // Selection moves to the first remaining item, or to null once the list is empty.
        SelectedLikelihood = Likelihoods.FirstOrDefault();
    }

    private bool HasSelectedLikelihood() => SelectedLikelihood != null;
}
