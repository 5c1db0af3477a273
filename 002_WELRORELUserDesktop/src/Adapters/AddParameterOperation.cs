using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Class to handle operations on the <see cref="View.AddParameterDialog"/>
/// </summary>
public partial class AddParameterOperation(Func<AddParameterOperation, Task> validate, Action<AddParameterOperation> accept, Action<AddParameterOperation> reject)
    : OperationBase<AddParameterOperation>(validate, accept, reject)
{
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;
}
