using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Base class for property change tracking operations dialogs 
/// </summary>
public abstract partial class OperationBase<T>(Func<T, Task> validate, Action<T> accept, Action<T> reject) : ObservableValidator, IRevertibleChangeTracking where T : OperationBase<T>
{
    private Func<T, Task> validateFunction = validate;
    private Action<T> onAccepted = accept;
    private Action<T> onRejected = reject;



    /// <summary>
    /// Always reports changes, so an operation is always accepted or rejected explicitly.
    /// </summary>
    public bool IsChanged => true;
    [RelayCommand]
    public Task Validate() => validateFunction((T)this);

    public void AcceptChanges()
    {
        // An asynchronous validation is waited for, so it ends before the accept and its error
        // stops it.
        validateFunction((T)this).GetAwaiter().GetResult();
        onAccepted((T)this);
    }

    public void RejectChanges()
    {
        onRejected((T)this);
    }
}
