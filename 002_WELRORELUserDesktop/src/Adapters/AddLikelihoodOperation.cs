/*
 * Carries the dialog's Name, which starts empty, and its HasAbundance flag as generated observable
 * properties. The validate, accept and reject callbacks pass unchanged to the base class.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Class to handle operations on the <see cref="View.AddLikelihoodDialog"/>
/// </summary>
public partial class AddLikelihoodOperation(Func<AddLikelihoodOperation, Task> validate, Action<AddLikelihoodOperation> accept, Action<AddLikelihoodOperation> reject)
    : OperationBase<AddLikelihoodOperation>(validate, accept, reject)
{
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasAbundance { get; set; }
}
