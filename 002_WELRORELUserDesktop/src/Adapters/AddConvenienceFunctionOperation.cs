/*
 * Holds the name typed into the add-convenience-function dialog as a generated observable
 * property. The validate, accept and reject callbacks given to the constructor go unchanged to the
 * base class.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Class to handle operations on the <see cref="View.AddConvenienceFunctionDialog"/>
/// </summary>
public partial class AddConvenienceFunctionOperation(Func<AddConvenienceFunctionOperation, Task> validate, Action<AddConvenienceFunctionOperation> accept, Action<AddConvenienceFunctionOperation> reject)
    : OperationBase<AddConvenienceFunctionOperation>(validate, accept, reject)
{
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;
}
