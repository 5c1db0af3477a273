/*
 * Holds the values edited in the options dialog and passes the validate, accept and reject
 * callbacks to the base operation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Class to handle operations on the <see cref="Editors.OptionsDialog"/>
/// </summary>
public partial class OptionsOperation : OperationBase<OptionsOperation>
{
    [ObservableProperty]
    public partial int MaxRecentFiles { get; set; }

    /// <summary>
    /// ResetWindowLayout only sets this flag, and nothing here clears it.
    /// </summary>
    public bool ShouldResetLayout { get; private set; }

    public OptionsOperation(int maxRecentFiles, Func<OptionsOperation, Task> validate, Action<OptionsOperation> accept, Action<OptionsOperation> reject) : base(validate, accept, reject)
    {
        MaxRecentFiles = maxRecentFiles;
    }

    [RelayCommand]
    public void ResetWindowLayout()
    {
        ShouldResetLayout = true;
    }
}
