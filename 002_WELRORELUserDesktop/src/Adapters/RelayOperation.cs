using System.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Wrapper class to create <see cref="OperationBase{T}"/> instances without needing to define unique classes
/// </summary>
public class RelayOperation(Func<IRevertibleChangeTracking> onStartNew) : IOperation
{
    private readonly Func<IRevertibleChangeTracking> onStartNew = onStartNew;
    private bool canExecute = true;

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// CanExecuteChanged is raised only on an actual change.
    /// </summary>
    public bool CanExecute
    {
        get => canExecute;
        set
        {
            if (canExecute != value)
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Each call invokes the factory again and returns a new tracker.
    /// </summary>
    public IRevertibleChangeTracking StartNew()
    {
        return onStartNew();
    }
}
